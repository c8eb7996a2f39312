/*
 * Drives one orthographic camera for two Cafe View panels, the main view and the log mini view. It
 * keeps a saved position and zoom for each panel, or one shared pose while sync is on. Keyboard
 * pan, drag pan, wheel zoom and scripted moves each edit the current saved state and pass it
 * through ClampState, which keeps the zoom within limits and the whole view inside the movement
 * area. ApplyCurrentState then either snaps the camera or starts a SmoothDamp transition, which
 * LateUpdate keeps stepping. Movement bounds come from a CafeViewCameraBounds area or, failing
 * that, from the renderers under the world root.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace InternetCafeIdle
{
    [DisallowMultipleComponent]
    public sealed class CafeViewCameraController : MonoBehaviour
    {
        /// <summary>
        /// Saved pose for one profile; Initialized separates a captured state from the all-zero
        /// default struct, which EnsureState replaces with the live camera pose.
        /// </summary>
        private struct CameraState
        {
            public Vector3 Position;
            public float OrthographicSize;
            public bool Initialized;

            public CameraState(Vector3 position, float orthographicSize)
            {
                Position = position;
                OrthographicSize = orthographicSize;
                Initialized = true;
            }
        }

        [SerializeField, Tooltip("Orthographic camera that renders the Cafe View world.")]
        private Camera targetCamera;

        [SerializeField, Tooltip("World root used to calculate camera movement bounds.")]
        private Transform boundsRoot;

        [Header("Pan Feel")]
        [SerializeField, Min(0.01f), Tooltip("World units per second moved by WASD or arrow keys at the middle zoom level.")]
        private float keyboardPanSpeed = 6f;

        [SerializeField, Min(0.01f), Tooltip("Multiplier for mouse drag movement. Keep at 1 for one-to-one dragging.")]
        private float dragSensitivity = 1f;

        [Header("Zoom Feel")]
        [SerializeField, Min(0.01f), Tooltip("Smallest orthographic size allowed by Cafe View zoom.")]
        private float minOrthographicSize = 2.2f;

        [SerializeField, Min(0.01f), Tooltip("Largest orthographic size allowed by Cafe View zoom. An active Cafe View Camera Bounds with its own Max Orthographic Size above 0 replaces it while that area is active.")]
        private float maxOrthographicSize = 11.25f;

        [SerializeField, Min(0.01f), Tooltip("Orthographic size delta applied per mouse wheel step.")]
        private float zoomStep = 0.65f;

        [SerializeField, Min(0f), Tooltip("Seconds used to ease mouse wheel zoom. Set to 0 for immediate zoom.")]
        private float zoomSmoothTime = 0.1f;

        [Header("Opening Focus")]
        [SerializeField, Tooltip("Focuses the first PC once, when the main Cafe View is activated for the first time.")]
        private bool focusFirstPcOnOpening = true;

        [SerializeField, Range(0f, 1f), Tooltip("Opening orthographic size as a fraction of the maximum zoom-out size.")]
        private float openingZoomOutFraction = 0.75f;

        [SerializeField, Min(0f), Tooltip("Seconds used to ease the opening camera toward the first PC.")]
        private float openingFocusSmoothTime = 0.55f;

        [Header("Movement Bounds")]
        [SerializeField, Tooltip("Optional designer-authored movement area. Resolved automatically when empty or inactive: first on this camera, then under Bounds Root, then anywhere in the scene.")]
        private CafeViewCameraBounds movementBounds;

        [SerializeField, Tooltip("Extra world-space room kept around the fallback CafeWorld renderer bounds. Ignored when a Cafe View Camera Bounds component is available.")]
        private Vector2 boundsPadding = new(1.0f, 1.0f);

        /// <summary>
        /// Raised with the new value only when SetSyncEnabled actually flips sync.
        /// </summary>
        public event Action<bool> SyncChanged;

        public bool SyncEnabled => syncEnabled;

        public bool MainViewShowing { get; private set; }

        public CafeViewCameraProfileId ActiveProfile => activeProfile;

        public float EffectiveMaxOrthographicSize => GetEffectiveMaxOrthographicSize();

        /// <summary>
        /// Based on the controller's own max rather than the area limit, then clamped; with
        /// defaults 11.25 × 0.75 = 8.4375, which an area limit below that lowers.
        /// </summary>
        public float OpeningOrthographicSize =>
            Mathf.Clamp(maxOrthographicSize * openingZoomOutFraction, minOrthographicSize, GetEffectiveMaxOrthographicSize());

        private readonly List<CafeViewCameraBounds> boundsSearchBuffer = new();

        /// <summary>
        /// Per-profile poses used while sync is off; syncedState is the single pose both profiles
        /// share while it is on.
        /// </summary>
        private CameraState mainState;
        private CameraState miniState;
        private CameraState syncedState;
        private CafeViewCameraProfileId activeProfile = CafeViewCameraProfileId.MainCafeView;
        private CafeWorldView cafeWorldView;
        private bool syncEnabled;
        /// <summary>
        /// SmoothDamp velocities; StopZoomTransition zeroes them so each new transition starts from
        /// rest.
        /// </summary>
        private Vector3 zoomPositionVelocity;
        private float zoomSizeVelocity;
        private float activeTransitionSmoothTime;
        private bool zoomTransitionActive;
        private bool mainViewActivated;
        private bool openingFocusPending;
        /// <summary>
        /// Open-surface counts per profile, floored at 0 by SetSurfaceShowing.
        /// </summary>
        private int mainViewSurfaceCount;
        private int miniViewSurfaceCount;
        /// <summary>
        /// Aspect used by the last ApplyCurrentState; -1 never matches a real aspect (floored at
        /// 0.01), so setting it forces LateUpdate to reclamp.
        /// </summary>
        private float lastClampAspect = -1f;
        /// <summary>
        /// True while a LookAt or opening-focus glide is still easing; user input then rebases the
        /// glide instead of continuing toward its target.
        /// </summary>
        private bool scriptedGlideActive;

        private void Awake()
        {
            ResolveReferences();
            CaptureDefaultStatesIfNeeded();
        }

        private void OnEnable()
        {
            // Removing first guarantees at most one subscription of this handler to the static
            // event.
            CafeViewCameraBounds.ActiveAreasChanged -= RefreshMovementBounds;
            CafeViewCameraBounds.ActiveAreasChanged += RefreshMovementBounds;
            ResolveReferences();
            CaptureDefaultStatesIfNeeded();
            // Snaps the camera to the saved state so it starts inside the current limits.
            ApplyCurrentState(true);
        }

        private void OnDisable()
        {
            CafeViewCameraBounds.ActiveAreasChanged -= RefreshMovementBounds;
        }

        private void LateUpdate()
        {
            // Retried every frame because the first PC's bounds may not be available yet when the
            // main view is first activated.
            TryStartOpeningFocus();

            // When the aspect drifts from the one last clamped against while the active panel is
            // visible, the state is reclamped; that call also advances any running transition, so
            // returning here moves it only once this frame.
            if (targetCamera != null && IsActiveProfileSurfaceShowing() && Mathf.Abs(ResolveAspect() - lastClampAspect) > 0.0001f)
            {
                ReclampCurrentState();
                return;
            }

            // Unscaled time keeps camera easing independent of Time.timeScale.
            StepTransition(Time.unscaledDeltaTime);
        }

        /// <summary>
        /// Advances a running transition by the given time step; does nothing when idle.
        /// </summary>
        internal void StepTransition(float deltaTime)
        {
            if (zoomTransitionActive)
            {
                ApplyCurrentState(false, activeTransitionSmoothTime, deltaTime);
            }
        }

        public void ActivateProfile(CafeViewCameraProfileId profileId)
        {
            ResolveReferences();
            // A profile change snaps immediately between the two independently saved poses.
            bool profileChanged = activeProfile != profileId;
            activeProfile = profileId;
            EnsureState(profileId);

            if (syncEnabled)
            {
                EnsureSyncedState();
            }

            if (profileChanged)
            {
                ApplyCurrentState(true);
            }

            // Only the first activation of the main profile arms the one-time opening focus.
            if (profileId == CafeViewCameraProfileId.MainCafeView && !mainViewActivated)
            {
                mainViewActivated = true;
                openingFocusPending = focusFirstPcOnOpening;
                TryStartOpeningFocus();
            }
        }

        public void RefreshMovementBounds()
        {
            ResolveReferences();

            // Only captured states are reclamped, so an untouched profile is still filled from the
            // live camera later.
            if (mainState.Initialized)
            {
                mainState = ClampState(mainState);
            }

            if (miniState.Initialized)
            {
                miniState = ClampState(miniState);
            }

            if (syncedState.Initialized)
            {
                syncedState = ClampState(syncedState);
            }

            // Snaps when idle; if a transition is running it keeps easing toward the newly clamped
            // target with the same smooth time.
            ApplyCurrentState(!zoomTransitionActive, activeTransitionSmoothTime);
        }

        public void SetMainViewShowing(bool showing)
        {
            SetSurfaceShowing(CafeViewCameraProfileId.MainCafeView, showing);
        }

        /// <summary>Reference-counts which Cafe View surfaces are showing, so the panels sharing
        /// this one camera can open and close independently.</summary>
        public void SetSurfaceShowing(CafeViewCameraProfileId profileId, bool showing)
        {
            // Records whether the surface was showing before the count changes.
            bool activeSurfaceChanged = IsProfileSurfaceShowing(profileId);
            int delta = showing ? 1 : -1;
            // Every profile other than the mini view counts toward the main view.
            if (profileId == CafeViewCameraProfileId.CafeLogMiniView)
            {
                // Floored at 0 so an extra hide call cannot leave a negative count that a later
                // show would fail to lift above zero.
                miniViewSurfaceCount = Mathf.Max(0, miniViewSurfaceCount + delta);
            }
            else
            {
                mainViewSurfaceCount = Mathf.Max(0, mainViewSurfaceCount + delta);
            }
            MainViewShowing = mainViewSurfaceCount > 0;
            // On a hidden-to-showing change, forgets the last aspect so the next LateUpdate
            // reclamps against the panel's current aspect.
            if (!activeSurfaceChanged && IsProfileSurfaceShowing(profileId))
            {
                lastClampAspect = -1f;
            }
        }

        public void LookAt(Vector3 worldCenter, float orthographicSize, float smoothTime)
        {
            LookAt(worldCenter, orthographicSize, smoothTime, Time.unscaledDeltaTime);
        }

        internal void LookAt(Vector3 worldCenter, float orthographicSize, float smoothTime, float deltaTime)
        {
            ActivateProfile(CafeViewCameraProfileId.MainCafeView);
            CameraState state = GetCurrentState();
            state.Position = new Vector3(worldCenter.x, worldCenter.y, state.Position.z);
            // Only ever zooms out: the request is a minimum, e.g. current 3 with request 5 gives
            // 5, current 7 with request 5 keeps 7, before clamping.
            state.OrthographicSize = Mathf.Max(state.OrthographicSize, orthographicSize);
            SetCurrentState(ClampState(state));
            // Takes one easing step now; LateUpdate continues it.
            ApplyCurrentState(false, smoothTime, deltaTime);
            // Marked scripted only if that first step did not already finish the glide.
            scriptedGlideActive = zoomTransitionActive;
        }

        public void StopScriptedGlide()
        {
            RebaseScriptedGlide();
        }

        /// <summary>Ends an interrupted scripted glide, keeping the camera where it currently is.</summary>
        private void RebaseScriptedGlide()
        {
            if (!scriptedGlideActive)
            {
                return;
            }
            scriptedGlideActive = false;
            if (targetCamera == null || !zoomTransitionActive)
            {
                return;
            }
            // Adopts the camera's actual mid-glide pose as the saved state, so the following input
            // moves from where the camera is shown rather than from the glide's destination.
            SetCurrentState(ClampState(CaptureCurrentCameraState()));
            StopZoomTransition();
        }

        private bool IsProfileSurfaceShowing(CafeViewCameraProfileId profileId)
        {
            return profileId == CafeViewCameraProfileId.CafeLogMiniView
                ? miniViewSurfaceCount > 0
                : mainViewSurfaceCount > 0;
        }

        private bool IsActiveProfileSurfaceShowing()
        {
            return IsProfileSurfaceShowing(activeProfile);
        }

        private void ReclampCurrentState()
        {
            ResolveReferences();
            ApplyCurrentState(!zoomTransitionActive, activeTransitionSmoothTime);
        }

        public void SetSyncEnabled(bool enabled)
        {
            ResolveReferences();
            // An unchanged value just resnaps the camera and raises no event.
            if (syncEnabled == enabled)
            {
                ApplyCurrentState(true);
                return;
            }

            // The active profile's pose at the moment of the switch, clamped, is carried over.
            CameraState current = ClampState(GetCurrentState());
            if (enabled)
            {
                syncedState = current;
                syncEnabled = true;
            }
            else
            {
                // Leaving sync gives both profiles the shared pose, replacing their earlier
                // separate poses.
                mainState = current;
                miniState = current;
                syncEnabled = false;
            }

            ApplyCurrentState(true);
            SyncChanged?.Invoke(syncEnabled);
        }

        public void PanByKeyboard(CafeViewCameraProfileId profileId, Vector2 direction, float deltaTime)
        {
            // Near-zero input or a non-positive time step returns early and does not interrupt a
            // glide.
            if (direction.sqrMagnitude <= 0.0001f || deltaTime <= 0f)
            {
                return;
            }
            RebaseScriptedGlide();

            ActivateProfile(profileId);
            CameraState state = GetCurrentState();
            // Only inputs longer than 1 are normalized, so a diagonal (1, 1) moves at unit speed
            // while a partial analog tilt keeps its smaller magnitude.
            Vector2 normalizedDirection = direction.sqrMagnitude > 1f ? direction.normalized : direction;
            // Speed scales with zoom relative to the midpoint of the configured min and max; with
            // defaults the midpoint is 6.725, so size 6.725 pans 6 units per second and size 2.2
            // about 1.96.
            float speedScale = state.OrthographicSize / Mathf.Max(0.01f, (minOrthographicSize + maxOrthographicSize) * 0.5f);
            state.Position += new Vector3(
                normalizedDirection.x * keyboardPanSpeed * speedScale * deltaTime,
                normalizedDirection.y * keyboardPanSpeed * speedScale * deltaTime,
                0f);
            SetCurrentState(ClampState(state));
            // Keyboard pans are applied immediately on each call, without easing.
            ApplyCurrentState(true);
        }

        public void PanByNormalizedDragDelta(CafeViewCameraProfileId profileId, Vector2 normalizedDelta)
        {
            if (normalizedDelta.sqrMagnitude <= 0.0000001f)
            {
                return;
            }
            RebaseScriptedGlide();

            ActivateProfile(profileId);
            CameraState state = GetCurrentState();
            float aspect = ResolveAspect();
            float visibleHeight = state.OrthographicSize * 2f;
            float visibleWidth = visibleHeight * aspect;
            // Subtracted so the world follows the pointer; the delta is a fraction of the view,
            // e.g. size 5 and aspect 1.6 give a 16 by 10 view, so x 0.1 moves the camera 1.6 units
            // left.
            state.Position -= new Vector3(
                normalizedDelta.x * visibleWidth * dragSensitivity,
                normalizedDelta.y * visibleHeight * dragSensitivity,
                0f);
            SetCurrentState(ClampState(state));
            ApplyCurrentState(true);
        }

        public void ZoomAtNormalizedPoint(CafeViewCameraProfileId profileId, Vector2 normalizedPoint, float wheelSteps)
        {
            if (Mathf.Abs(wheelSteps) <= 0.0001f)
            {
                return;
            }
            RebaseScriptedGlide();

            ActivateProfile(profileId);
            CameraState state = GetCurrentState();
            // Takes the world point under the pointer before changing size, so the zoom pivots
            // there.
            Vector3 focusBefore = ViewportToWorld(state, normalizedPoint);
            // Limits one call to three steps; positive steps shrink the size, zooming in.
            float clampedWheelSteps = Mathf.Clamp(wheelSteps, -3f, 3f);
            state.OrthographicSize = Mathf.Clamp(
                state.OrthographicSize - clampedWheelSteps * zoomStep,
                minOrthographicSize,
                GetEffectiveMaxOrthographicSize());
            Vector3 focusAfter = ViewportToWorld(state, normalizedPoint);
            // Shifting by the difference keeps the pivot fixed: at x 0, size 5, aspect 2 and point
            // x 1 the pivot is at 10; one step gives size 4.35 with the edge at 8.7, so the camera
            // moves 1.3 and the pivot stays at 10, unless ClampState then moves it.
            state.Position += focusBefore - focusAfter;
            SetCurrentState(ClampState(state));
            ApplyCurrentState(false, zoomSmoothTime);
        }

        private void TryStartOpeningFocus()
        {
            if (!openingFocusPending || activeProfile != CafeViewCameraProfileId.MainCafeView)
            {
                return;
            }

            // Looked up lazily and cached; focus stays pending until the world view exists and
            // reports bounds for PC index 0.
            if (cafeWorldView == null)
            {
                cafeWorldView = FindFirstObjectByType<CafeWorldView>();
            }

            if (cafeWorldView == null || !cafeWorldView.TryGetRenderedPcWorldBounds(0, out Bounds firstPcBounds))
            {
                return;
            }

            CameraState openingState = GetCurrentState();
            Vector3 target = openingState.Position;
            target.x = firstPcBounds.center.x;
            target.y = firstPcBounds.center.y;
            openingState.Position = target;
            openingState.OrthographicSize = OpeningOrthographicSize;
            // Cleared only once bounds are found, so the opening focus runs at most once.
            openingFocusPending = false;
            SetCurrentState(ClampState(openingState));
            ApplyCurrentState(false, openingFocusSmoothTime);
            // Flagged as scripted so pan or zoom input interrupts the opening glide in place.
            scriptedGlideActive = zoomTransitionActive;
        }

        /// <summary>
        /// Fills missing references on each call: the camera from this object, the bounds root from
        /// the first CafeWorldView, and a movement area whenever the current one is missing,
        /// disabled or on an inactive object.
        /// </summary>
        private void ResolveReferences()
        {
            if (targetCamera == null)
            {
                targetCamera = GetComponent<Camera>();
            }

            if (boundsRoot == null)
            {
                CafeWorldView worldView = FindFirstObjectByType<CafeWorldView>();
                boundsRoot = worldView != null ? worldView.transform : null;
            }

            // Re-resolve when the assigned area is missing or inactive.
            if (!IsActiveArea(movementBounds))
            {
                movementBounds = FindActiveMovementBounds();
            }
        }

        /// <summary>
        /// Search order: an area on this object, then the first active one under the bounds root,
        /// then the first found in the scene.
        /// </summary>
        private CafeViewCameraBounds FindActiveMovementBounds()
        {
            CafeViewCameraBounds onCamera = GetComponent<CafeViewCameraBounds>();
            if (IsActiveArea(onCamera))
            {
                return onCamera;
            }

            if (boundsRoot != null)
            {
                boundsRoot.GetComponentsInChildren(false, boundsSearchBuffer);
                for (int i = 0; i < boundsSearchBuffer.Count; i++)
                {
                    CafeViewCameraBounds candidate = boundsSearchBuffer[i];
                    if (IsActiveArea(candidate))
                    {
                        // The shared buffer is cleared on both exits so it holds no component
                        // references between searches.
                        boundsSearchBuffer.Clear();
                        return candidate;
                    }
                }
                boundsSearchBuffer.Clear();
            }

            return FindFirstObjectByType<CafeViewCameraBounds>();
        }

        private float GetEffectiveMaxOrthographicSize()
        {
            // An active area's positive limit replaces the controller's max, floored at the min;
            // e.g. limit 1.5 with min 2.2 yields 2.2, while limit 20 yields 20 even though it
            // exceeds 11.25.
            float areaLimit = IsActiveArea(movementBounds)
                ? movementBounds.MaxOrthographicSize
                : 0f;
            return areaLimit > 0f
                ? Mathf.Max(minOrthographicSize, areaLimit)
                : maxOrthographicSize;
        }

        private static bool IsActiveArea(CafeViewCameraBounds bounds)
        {
            return bounds != null && bounds.enabled && bounds.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Fills only uninitialized states, so poses saved before a disable and re-enable are kept.
        /// </summary>
        private void CaptureDefaultStatesIfNeeded()
        {
            CameraState current = CaptureCurrentCameraState();
            if (!mainState.Initialized)
            {
                mainState = current;
            }

            if (!miniState.Initialized)
            {
                miniState = current;
            }

            if (!syncedState.Initialized)
            {
                syncedState = current;
            }
        }

        private void EnsureState(CafeViewCameraProfileId profileId)
        {
            CameraState state = GetProfileState(profileId);
            if (!state.Initialized)
            {
                SetProfileState(profileId, CaptureCurrentCameraState());
            }
        }

        private void EnsureSyncedState()
        {
            if (!syncedState.Initialized)
            {
                syncedState = CaptureCurrentCameraState();
            }
        }

        /// <summary>
        /// Returns the shared state while syncing, otherwise the active profile's, capturing the
        /// live camera first if it was never set.
        /// </summary>
        private CameraState GetCurrentState()
        {
            if (syncEnabled)
            {
                EnsureSyncedState();
                return syncedState;
            }

            EnsureState(activeProfile);
            return GetProfileState(activeProfile);
        }

        private void SetCurrentState(CameraState state)
        {
            if (syncEnabled)
            {
                syncedState = state;
                return;
            }

            SetProfileState(activeProfile, state);
        }

        private CameraState GetProfileState(CafeViewCameraProfileId profileId)
        {
            // Any profile other than the mini view maps to the main state.
            return profileId == CafeViewCameraProfileId.CafeLogMiniView ? miniState : mainState;
        }

        private void SetProfileState(CafeViewCameraProfileId profileId, CameraState state)
        {
            if (profileId == CafeViewCameraProfileId.CafeLogMiniView)
            {
                miniState = state;
                return;
            }

            mainState = state;
        }

        private CameraState CaptureCurrentCameraState()
        {
            ResolveReferences();
            if (targetCamera == null)
            {
                // Without a camera, or with a perspective one, a fixed default size clamped into
                // the configured range is used.
                return new CameraState(transform.position, Mathf.Clamp(4.3056f, minOrthographicSize, maxOrthographicSize));
            }

            return new CameraState(
                targetCamera.transform.position,
                targetCamera.orthographic ? targetCamera.orthographicSize : Mathf.Clamp(4.3056f, minOrthographicSize, maxOrthographicSize));
        }

        private void ApplyCurrentState(bool immediate) => ApplyCurrentState(immediate, zoomSmoothTime);

        private void ApplyCurrentState(bool immediate, float smoothTime) => ApplyCurrentState(immediate, smoothTime, Time.unscaledDeltaTime);

        private void ApplyCurrentState(bool immediate, float smoothTime, float deltaTime)
        {
            if (targetCamera == null)
            {
                return;
            }

            // The saved state is reclamped and written back on every apply, so stored states keep
            // meeting the current limits and aspect.
            CameraState state = ClampState(GetCurrentState());
            SetCurrentState(state);
            lastClampAspect = ResolveAspect();

            // Perspective cameras always snap position, and their size is never touched.
            if (immediate || smoothTime <= 0f || !targetCamera.orthographic)
            {
                targetCamera.transform.position = state.Position;
                if (targetCamera.orthographic)
                {
                    targetCamera.orthographicSize = state.OrthographicSize;
                }

                StopZoomTransition();
                return;
            }

            activeTransitionSmoothTime = smoothTime;
            // Infinite max speed plus an explicit delta let callers step the easing with any time
            // step.
            targetCamera.transform.position = Vector3.SmoothDamp(
                targetCamera.transform.position,
                state.Position,
                ref zoomPositionVelocity,
                smoothTime,
                Mathf.Infinity,
                deltaTime);
            targetCamera.orthographicSize = Mathf.SmoothDamp(
                targetCamera.orthographicSize,
                state.OrthographicSize,
                ref zoomSizeVelocity,
                smoothTime,
                Mathf.Infinity,
                deltaTime);

            // Finishes once position is within 0.001 units and size within 0.0001 of the target,
            // then sets the exact target.
            zoomTransitionActive =
                (targetCamera.transform.position - state.Position).sqrMagnitude > 0.000001f ||
                Mathf.Abs(targetCamera.orthographicSize - state.OrthographicSize) > 0.0001f;

            if (!zoomTransitionActive)
            {
                targetCamera.transform.position = state.Position;
                targetCamera.orthographicSize = state.OrthographicSize;
                StopZoomTransition();
            }
        }

        /// <summary>
        /// Also ends any scripted glide and restores the default zoom smooth time for later steps.
        /// </summary>
        private void StopZoomTransition()
        {
            scriptedGlideActive = false;
            zoomTransitionActive = false;
            zoomPositionVelocity = Vector3.zero;
            zoomSizeVelocity = 0f;
            activeTransitionSmoothTime = zoomSmoothTime;
        }

        /// <summary>
        /// Size is clamped first to the zoom range, then capped so the whole view fits the bounds,
        /// which in a small area can take it below the minimum.
        /// </summary>
        private CameraState ClampState(CameraState state)
        {
            state.Initialized = true;
            state.OrthographicSize = Mathf.Clamp(state.OrthographicSize, minOrthographicSize, GetEffectiveMaxOrthographicSize());

            if (!TryGetMovementBounds(out Bounds bounds))
            {
                return state;
            }

            float aspect = ResolveAspect();
            float maxSizeForHeight = bounds.extents.y;
            float maxSizeForWidth = bounds.extents.x / aspect;
            // The view may not zoom out further than the movement area can hold.
            float boundsZoomLimit = Mathf.Min(maxSizeForHeight, maxSizeForWidth);
            // E.g. bounds 20 by 12 (extents 10, 6) at aspect 16:9 give min(6, 10 / 1.778 = 5.625)
            // = 5.625; float.Epsilon keeps the size positive for degenerate bounds.
            state.OrthographicSize = Mathf.Min(state.OrthographicSize, Mathf.Max(float.Epsilon, boundsZoomLimit));

            // Orthographic size is half the visible height, so these are the half-extents
            // ClampAxis expects.
            float visibleHeight = state.OrthographicSize;
            float visibleWidth = visibleHeight * aspect;
            Vector3 position = state.Position;
            position.x = ClampAxis(position.x, bounds.min.x, bounds.max.x, visibleWidth);
            position.y = ClampAxis(position.y, bounds.min.y, bounds.max.y, visibleHeight);
            state.Position = position;
            return state;
        }

        /// <summary>
        /// Keeps the view's center far enough from each edge; when the view is as wide as the range
        /// or wider it is centered instead, e.g. range 0..20 with half-extent 10 returns 10, and
        /// with half-extent 4 clamps into 4..16.
        /// </summary>
        private float ClampAxis(float value, float min, float max, float halfExtent)
        {
            if (max - min <= halfExtent * 2f)
            {
                return (min + max) * 0.5f;
            }

            return Mathf.Clamp(value, min + halfExtent, max - halfExtent);
        }

        private bool TryGetMovementBounds(out Bounds bounds)
        {
            bounds = default;

            if (IsActiveArea(movementBounds))
            {
                bounds = movementBounds.WorldBounds;
                return true;
            }

            if (boundsRoot == null)
            {
                return false;
            }

            // Fallback bounds are the union of enabled renderers on active objects under the root,
            // skipping any under a CafeWorldMoneyBillBurst, recomputed on every call.
            Renderer[] renderers = boundsRoot.GetComponentsInChildren<Renderer>(false);
            bool found = false;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || !renderer.enabled || renderer.GetComponentInParent<CafeWorldMoneyBillBurst>() != null)
                {
                    continue;
                }

                if (!found)
                {
                    bounds = renderer.bounds;
                    found = true;
                    continue;
                }

                bounds.Encapsulate(renderer.bounds);
            }

            if (found)
            {
                // Expand grows the total size, so doubling the padding adds it on each side; the
                // defaults add 1 unit left, right, top and bottom.
                bounds.Expand(new Vector3(boundsPadding.x * 2f, boundsPadding.y * 2f, 0f));
            }

            // False leaves ClampState applying only the zoom range.
            return found;
        }

        /// <summary>
        /// Maps a 0..1 viewport point for a saved state, not the live camera; (0.5, 0.5) is the
        /// state's position, and points outside 0..1 are clamped to the edges.
        /// </summary>
        private Vector3 ViewportToWorld(CameraState state, Vector2 normalizedPoint)
        {
            float visibleHeight = state.OrthographicSize * 2f;
            float visibleWidth = visibleHeight * ResolveAspect();
            Vector3 offset = new(
                (Mathf.Clamp01(normalizedPoint.x) - 0.5f) * visibleWidth,
                (Mathf.Clamp01(normalizedPoint.y) - 0.5f) * visibleHeight,
                0f);
            return state.Position + offset;
        }

        private float ResolveAspect()
        {
            // Floored at 0.01 so the width division in ClampState stays finite; 1 when there is no
            // camera.
            return targetCamera != null ? Mathf.Max(0.01f, targetCamera.aspect) : 1f;
        }
    }
}
