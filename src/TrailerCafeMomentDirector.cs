/*
 * Plays a scripted CafeWorld trailer moment. It validates the scene, creates an exact 16:9
 * RenderTexture, and captures the state of gameplay, UI, cameras and PC slots. It then points the
 * Cafe Camera at that texture and turns the Gameplay Canvas into a world-space plane that its
 * camera can zoom. A hero customer walks to a chosen PC while the camera follows and zooms in,
 * holds on the seated hero, and then pulls back over the whole cafe while background desks fade in
 * one by one. Coroutine phases drive the camera, while Update ticks fades, animated screens, mice
 * and walking customers on unscaled time until the final hold. RunGuardedSequence runs nested
 * coroutines on an explicit stack so an exception ends in StopAndRestoreInternal; calls must go
 * validate, create texture, capture, enter trailer mode, prepare world, run, and Replay resets the
 * world and repeats only the last two stages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Execution order 10000 places this component's Start and Update after components with lower
    /// order values, so Play sees scene setup done in the same Start pass. Only one director may
    /// sit on an object because all captured state lives in its fields.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    [DisallowMultipleComponent]
    public sealed class TrailerCafeMomentDirector : MonoBehaviour
    {
        /// <summary>
        /// Reference aspect of the trailer RenderTexture, which is always an integer multiple of
        /// 16x9 pixels. ApplyCameraFraming compares the on-screen viewport aspect against it to
        /// choose a pillarbox or letterbox camera rect.
        /// </summary>
        private const float InitialAspect = 16f / 9f;
        /// <summary>
        /// Multiplies both hero orthographic sizes, so the defaults become 4.25 x 1.1 = 4.675 at
        /// the walk start and 2.35 x 1.1 = 2.585 once seated.
        /// </summary>
        private const float HeroFramingPullback = 1.1f;
        /// <summary>
        /// World-unit gap kept between the hero sprite's half width and the left edge of the hero
        /// table's furniture when the override route places the side column.
        /// </summary>
        private const float HeroSideClearance = 0.2f;
        /// <summary>
        /// Used only on the override route when the hero slot's furniture has no renderer bounds:
        /// the side column then sits this far left of the approach point.
        /// </summary>
        private const float FallbackHeroSideOffset = 2.15f;
        /// <summary>
        /// Negative customer id used for the hero. Background actors derive their ids from nearby
        /// negative values: -980100 - index for seated, -980200 - index for walkers, and this base
        /// minus 200 minus the sequence for arrival routes.
        /// </summary>
        private const int TrailerCustomerIdBase = -980000;
        /// <summary>
        /// Table SlotIndex looked up when Hero Slot is empty; together with the clamped
        /// heroSlotOffset it must match one validated marker, or validation fails.
        /// </summary>
        private const int DefaultHeroTableSlotIndex = 3;

        [Header("Required References")]
        [SerializeField, Tooltip("CafeWorld table containing the hero PC. When empty, the table with base slot index 3 is used: the upper middle table in Gameplay.")] private CafeWorldPcSlotMarker heroSlot;
        /// <summary>
        /// The inspector Range is not enforced for values set from code, so TryResolveAndValidate
        /// clamps this again to 0..2 before matching positions.
        /// </summary>
        [SerializeField, Range(0, 2), Tooltip("Zero-based PC position inside Hero Slot. The default selects the middle PC.")] private int heroSlotOffset = 1;
        [SerializeField, Tooltip("Existing CafeWorld PC visual set used to apply the Basic PC and screen visuals.")] private CafeWorldPcVisualSet pcVisualSet;
        [SerializeField, Tooltip("Existing CafeWorld customer character used by all scripted actors.")] private CustomerCharacterDefinition customerCharacter;
        /// <summary>
        /// When true, Start plays once and OnEnable plays again on later re-enables; the first
        /// OnEnable is skipped because Start has not yet set started.
        /// </summary>
        [SerializeField, Tooltip("Starts the trailer moment from Start after the normal scene Awake and Start setup has completed.")] private bool playOnEnable = true;
        /// <summary>
        /// Setting either override turns off UsesCafeWorldArrivalRoute, and both points must then
        /// resolve. An empty one is searched for by a case-insensitive name match anywhere under
        /// this object, inactive objects included.
        /// </summary>
        [SerializeField, Tooltip("Optional legacy trailer entry override. Leave both path overrides empty to follow the CafeWorld arrival route. With an override, an empty entry uses the CustomerEntry child.")] private Transform customerEntryPoint;
        [SerializeField, Tooltip("Optional legacy trailer aisle override. Leave both path overrides empty to follow the CafeWorld arrival route. With an override, an empty aisle uses the CustomerAisle child.")] private Transform customerAislePoint;

        [Header("Hero Walk")]
        [SerializeField, Min(0.01f), Tooltip("Hero walking speed in CafeWorld units per second.")] private float heroWalkSpeed = 1.35f;
        [SerializeField, Tooltip("Small camera-space framing offset from the hero while walking.")] private Vector2 heroCameraOffset = new Vector2(0f, 0.15f);
        /// <summary>
        /// Used as SmoothDamp smooth time with unlimited maximum speed; zero or less assigns the
        /// target position directly each frame.
        /// </summary>
        [SerializeField, Min(0f), Tooltip("Camera follow smoothing while tracking the hero. Zero locks the camera directly to the actor.")] private float heroCameraSmoothTime = 0.12f;

        [Header("Camera Timing")]
        [SerializeField, Min(0.01f), Tooltip("Orthographic size at the beginning of the hero walk.")] private float followStartOrthographicSize = 4.25f;
        [SerializeField, Min(0.01f), Tooltip("Orthographic size when the hero reaches the seat.")] private float seatedOrthographicSize = 2.35f;
        [SerializeField, Min(0f), Tooltip("Close-up hold after the hero sits.")] private float seatedBeatSeconds = 0.65f;
        /// <summary>
        /// Length of the zoom-out loop in unscaled seconds; desk reveals, the gameplay UI zoom and
        /// walker timing are all expressed against it.
        /// </summary>
        [SerializeField, Min(0.01f), Tooltip("Duration of the reveal and camera zoom-out.")] private float zoomOutSeconds = 8f;
        [SerializeField, Min(0.01f), Tooltip("Minimum size from the normal Cafe View camera range.")] private float cameraMinimumOrthographicSize = 2.2f;
        [SerializeField, Min(0.01f), Tooltip("Maximum size from the normal Cafe View camera range.")] private float cameraMaximumOrthographicSize = 11.25f;
        /// <summary>
        /// The floor for the final orthographic size is Lerp(min, max, fraction). With the defaults
        /// that is 2.2 + (11.25 - 2.2) x 0.9 = 10.345, and GetFinalOrthographicSize only goes above
        /// it when the cafe bounds need more.
        /// </summary>
        [SerializeField, Range(0f, 1f), Tooltip("Final zoom target within the configured normal Cafe View min/max range. The shot pulls back further only when needed to fit the current cafe layout.")] private float finalZoomOutFraction = 0.9f;
        /// <summary>
        /// EvaluateMasterCurve clamps the input and output to 0..1 and falls back to SmoothStep
        /// when the curve is null or has no keys.
        /// </summary>
        [SerializeField, Tooltip("Shared easing for camera position, zoom, and the master reveal progress.")] private AnimationCurve masterCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

        [Header("Cafe Reveal")]
        [SerializeField, Range(0f, 1f), Tooltip("Master zoom progress at which normal UI begins entering the frame.")] private float uiRevealStartProgress = 0.8f;
        /// <summary>
        /// BuildRevealPlan spreads the shuffled desks evenly between this and
        /// deskRevealEndProgress; five desks at 0.08..0.72 reveal at 0.08, 0.24, 0.40, 0.56 and
        /// 0.72.
        /// </summary>
        [SerializeField, Range(0f, 1f), Tooltip("Master zoom progress at which the first background desk appears.")] private float deskRevealStartProgress = 0.08f;
        [SerializeField, Range(0f, 1f), Tooltip("Master zoom progress at which the final background desk appears.")] private float deskRevealEndProgress = 0.72f;
        /// <summary>
        /// Each reveal starts its renderers at alpha zero and brings them back to the alpha they
        /// had when collected; zero or less makes them appear at once.
        /// </summary>
        [SerializeField, Min(0f), Tooltip("Seconds used to fade each revealed desk and its contents from transparent to their original alpha.")] private float deskFadeSeconds = 0.55f;
        /// <summary>
        /// Seeds the reveal and occupancy shuffles and every per-slot System.Random from
        /// CreateSlotRandom, so those choices repeat between runs. The PC class picked per desk
        /// comes from a Guid-seeded generator instead and changes each run.
        /// </summary>
        [SerializeField, Tooltip("Deterministic seed used for reveal order, occupancy, walking positions, and PC screens.")] private int deterministicSeed = 98;

        [Header("World Presentation")]
        [SerializeField, Min(1), Tooltip("Base sorting order used by CafeWorld sprites.")] private int worldSortingBaseOrder = 10000;
        [SerializeField, Min(1), Tooltip("Sorting-order steps per world Y unit.")] private float worldSortingUnitsPerY = 128f;
        /// <summary>
        /// Front-layout offsets are added to the slot's base order: with base 9744 the table is
        /// 9744, the PC 9760, its screen 9761, a seated customer 9768 and the chair 9776.
        /// Back-layout slots key off the table order instead.
        /// </summary>
        [SerializeField, Tooltip("Furniture sorting offset for tables and desks.")] private int tableSortingOffset;
        [SerializeField, Tooltip("PC sorting offset.")] private int pcSortingOffset = 16;
        [SerializeField, Tooltip("Seated customer sorting offset.")] private int seatedCustomerSortingOffset = 24;
        [SerializeField, Tooltip("Chair sorting offset.")] private int chairSortingOffset = 32;
        /// <summary>
        /// Passed to each actor's ConfigureSorting together with the world base order and units per
        /// Y.
        /// </summary>
        [SerializeField, Tooltip("Walking customer sorting offset.")] private int walkingCustomerSortingOffset = 48;
        /// <summary>
        /// On the override route, a walker's lane is |sequence + slotIndex| mod this count, centred
        /// around the aisle point; values below 1 are treated as 1.
        /// </summary>
        [SerializeField, Min(1), Tooltip("Number of deterministic aisle lanes used by background walkers.")] private int customerPathLaneCount = 3;
        /// <summary>
        /// With 3 lanes the offsets are -1, 0 and +1 lanes, so at 0.28 spacing walkers use x
        /// offsets of -0.28, 0 and +0.28 from the aisle point.
        /// </summary>
        [SerializeField, Min(0f), Tooltip("CafeWorld local-space spacing between background walking lanes.")] private float customerPathLaneSpacing = 0.28f;

        /// <summary>
        /// One snapshot per distinct table marker, not per slot. It is captured once in
        /// CaptureSnapshot and replayed by PrepareScriptedWorld, ReplaySequence and the final
        /// restore.
        /// </summary>
        private readonly List<MarkerSnapshot> markerSnapshots = new List<MarkerSnapshot>();
        /// <summary>
        /// Enabled flags captured before trailer mode changes them. StopAndRestoreInternal writes
        /// each back, and only behaviours listed here are touched by SetBehavioursEnabled.
        /// </summary>
        private readonly List<BehaviourEnabledState> renderTextureViewStates = new List<BehaviourEnabledState>();
        private readonly List<BehaviourEnabledState> inputSurfaceStates = new List<BehaviourEnabledState>();
        private readonly List<BehaviourEnabledState> crtBootStates = new List<BehaviourEnabledState>();
        private readonly List<BehaviourEnabledState> eventSystemStates = new List<BehaviourEnabledState>();
        private readonly List<BehaviourEnabledState> raycasterStates = new List<BehaviourEnabledState>();
        /// <summary>
        /// Active flags of every object under the CafeView panel and of tooltip and dialog objects;
        /// both lists are restored in reverse capture order.
        /// </summary>
        private readonly List<GameObjectActiveState> cafePanelObjectStates = new List<GameObjectActiveState>();
        private readonly List<GameObjectActiveState> transientUiObjectStates = new List<GameObjectActiveState>();
        /// <summary>
        /// Every valid, non-empty PC position on active tables, sorted by SlotIndex. Rebuilt by
        /// each validation and used for snapshots, reveal planning and table sorting.
        /// </summary>
        private readonly List<TrailerSlot> markers = new List<TrailerSlot>();
        /// <summary>
        /// Tables whose shared furniture has already been shown in this run. The first slot
        /// revealed on a table activates and fades the shared pieces; later slots of the same table
        /// skip them.
        /// </summary>
        private readonly HashSet<CafeWorldPcSlotMarker> revealedTableMarkers = new HashSet<CafeWorldPcSlotMarker>();
        /// <summary>
        /// Class visuals that have a sprite override; BuildRevealPlan picks one per background
        /// desk.
        /// </summary>
        private readonly List<CafeWorldPcClassVisual> randomPcVisuals = new List<CafeWorldPcClassVisual>();
        private readonly List<CafeViewRenderTextureView> cafeRenderTextureViews = new List<CafeViewRenderTextureView>();
        private readonly List<CafeViewCameraInputSurface> cafeInputSurfaces = new List<CafeViewCameraInputSurface>();
        private readonly List<CafeViewCRTPowerOnBoot> cafeCrtBoots = new List<CafeViewCRTPowerOnBoot>();
        /// <summary>
        /// Per-run playback state, emptied by ClearTrailerPlaybacks before each scripted run and on
        /// restore. Update ticks the fade, screen, mouse and walking lists until final hold.
        /// </summary>
        private readonly List<RevealEntry> revealEntries = new List<RevealEntry>();
        private readonly List<FadePlayback> fadePlaybacks = new List<FadePlayback>();
        private readonly List<ScreenPlayback> screenPlaybacks = new List<ScreenPlayback>();
        private readonly List<MousePlayback> mousePlaybacks = new List<MousePlayback>();
        private readonly List<WalkingActorPlayback> walkingActorPlaybacks = new List<WalkingActorPlayback>();
        /// <summary>
        /// Every actor created by CreateActor; they are destroyed on replay and restore and only
        /// deactivated on application quit.
        /// </summary>
        private readonly List<CafeWorldCustomerActorView> ownedActors = new List<CafeWorldCustomerActorView>();
        /// <summary>
        /// Slot indexes that already logged a missing-mouse-frame warning, so each slot warns once
        /// per run.
        /// </summary>
        private readonly HashSet<int> warnedMissingMouseFrameSlots = new HashSet<int>();

        private CafeWorldView cafeWorldView;
        private InternetCafeGameRoot gameRoot;
        private MainPanelRouter mainPanelRouter;
        private InternetCafeUiRoot uiRoot;
        private CafeViewPanelView cafeViewPanelView;
        /// <summary>
        /// The CafeView render view chosen during validation; its RawImage is normalCafeImage and
        /// its SourceCamera becomes cafeCamera.
        /// </summary>
        private CafeViewRenderTextureView mainCafeRenderTextureView;
        /// <summary>
        /// The render view whose RawImage showed the camera's target texture at capture time;
        /// RestoreCafeRenderTextureViews re-enables it last.
        /// </summary>
        private CafeViewRenderTextureView originalCafeRenderOwner;
        private RawImage normalCafeImage;
        private Image normalCafeWindowImage;
        /// <summary>
        /// Nearest ancestor of normalCafeImage carrying an Image, treated as the window frame
        /// around the camera area.
        /// </summary>
        private RectTransform normalCafeWindowRect;
        private Camera cafeCamera;
        private CafeViewCameraController cafeCameraController;
        private Canvas gameplayCanvas;
        private RectTransform gameplayCanvasRect;
        private CanvasScaler gameplayCanvasScaler;
        private Camera gameplayCamera;
        private GameObject cafePanelRoot;

        private CafeWorldPcClassVisual basicPcVisual;
        /// <summary>
        /// The TrailerSlot the hero walks to and sits at; always a member of markers once
        /// validation succeeds.
        /// </summary>
        private TrailerSlot resolvedHeroSlot;
        private Transform resolvedCustomerEntryPoint;
        private Transform resolvedCustomerAislePoint;
        /// <summary>
        /// Created in TryCreateRenderTexture, then released and destroyed by
        /// ReleaseTrailerRenderTexture.
        /// </summary>
        private RenderTexture trailerRenderTexture;
        /// <summary>
        /// Overlay objects built by CreatePresentationLayer; ReleasePresentationObject destroys the
        /// root and sets all of these back to null.
        /// </summary>
        private GameObject presentationRootObject;
        private RectTransform presentationRootRect;
        private RectTransform presentationWindowRect;
        private RectTransform presentationFrameRect;
        private Image presentationBlackImage;
        private Image presentationWindowImage;
        private RawImage presentationCafeImage;
        /// <summary>
        /// Handle of the running guarded sequence, or null. Play returns early while it is set, and
        /// ClearSequenceRoutine empties it when the sequence ends or is stopped.
        /// </summary>
        private Coroutine sequenceRoutine;

        private CafeWorldCustomerActorView heroActor;
        /// <summary>
        /// Local-space hero route from BuildHeroPath. RunScriptedMoment evaluates the same points
        /// and duration that were given to the hero's PlayPath, so camera and actor advance
        /// together.
        /// </summary>
        private Vector3[] heroPath;
        private float heroPathDuration;
        /// <summary>
        /// Bounds of the cafe's renderers in this object's local space. The centre is where the
        /// zoom-out ends, and GetFinalOrthographicSize fits its extents.
        /// </summary>
        private Bounds cafeLocalRendererBounds;
        private Vector3 customerEntryLocalPosition;
        private Vector3 customerAisleLocalPosition;
        /// <summary>
        /// Centred screen rect of the exact 16:9 pixel surface, in screen pixels.
        /// </summary>
        private Rect initialScreenRect;
        /// <summary>
        /// Screen-space rects of the normal CafeView camera area and its window, remeasured
        /// whenever TryUpdateCafePresentationGeometry runs.
        /// </summary>
        private Rect targetCafeScreenRect;
        private Rect targetCafeWindowScreenRect;
        /// <summary>
        /// Camera area expressed as anchor fractions of the window rect, as computed in
        /// TryUpdateCafePresentationGeometry.
        /// </summary>
        private Vector2 cafeViewportAnchorMin;
        private Vector2 cafeViewportAnchorMax;
        /// <summary>
        /// Gameplay camera pose at UI zoom progress 0, framing only the CafeView image; progress 1
        /// is the snapshot pose.
        /// </summary>
        private Vector3 gameplayCameraZoomStartPosition;
        private float gameplayCameraZoomStartOrthographicSize;
        private int renderTextureWidth;
        private int renderTextureHeight;

        /// <summary>
        /// Set by Start so that OnEnable, which runs before the first Start, does not launch a
        /// second play.
        /// </summary>
        private bool started;
        /// <summary>
        /// True between CaptureSnapshot and ClearCapturedState. Without it, StopAndRestoreInternal
        /// only releases owned objects and Replay falls back to Play.
        /// </summary>
        private bool snapshotCaptured;
        private bool isRunning;
        /// <summary>
        /// Set at the end of RunScriptedMoment; Update stops ticking so the last frame stays frozen
        /// until a restore or replay.
        /// </summary>
        private bool finalHold;
        private bool applicationQuitting;
        /// <summary>
        /// Guards StopAndRestoreInternal so a call made while a restore is in progress returns
        /// immediately.
        /// </summary>
        private bool restoring;
        /// <summary>
        /// Together these let StartGuardedSequence detect a sequence that finishes during its own
        /// StartCoroutine call.
        /// </summary>
        private bool sequenceLaunchInProgress;
        private bool sequenceEndedDuringLaunch;

        /// <summary>
        /// Values captured in CaptureSnapshot and written back by StopAndRestoreInternal.
        /// </summary>
        private float originalTimeScale;
        private bool originalGameRootActive;
        private bool originalCafeWorldViewEnabled;
        private bool originalCafeCameraControllerEnabled;
        private bool originalCafeCameraEnabled;
        private bool originalUiRootEnabled;
        private bool originalCafeViewPanelEnabled;
        private bool originalCursorVisible;
        private CursorLockMode originalCursorLockMode;
        private PanelId originalPanelId;
        private bool originalCafePanelAvailability;
        private CafeViewCameraProfileId originalCameraProfile;
        private CameraSnapshot cameraSnapshot;
        private CameraSnapshot gameplayCameraSnapshot;
        private GameplayCanvasSnapshot gameplayCanvasSnapshot;
        private RawImageSnapshot normalCafeImageSnapshot;

        public bool IsRunning => isRunning;
        /// <summary>
        /// True only when both override points are empty; then paths come from
        /// CafeWorldView.BuildCustomerArrivalPath instead of the entry and aisle points.
        /// </summary>
        private bool UsesCafeWorldArrivalRoute => customerEntryPoint == null && customerAislePoint == null;

        /// <summary>
        /// Marks the component as started before playing, so later OnEnable calls may play again;
        /// Play itself checks isActiveAndEnabled and any running sequence.
        /// </summary>
        private void Start()
        {
            started = true;
            if (playOnEnable)
            {
                Play();
            }
        }

        private void OnEnable()
        {
            if (started && playOnEnable && !isRunning)
            {
                Play();
            }
        }

        /// <summary>
        /// Ticks run on unscaled delta time, independent of Time.timeScale; fades read
        /// Time.unscaledTime directly. Nothing advances before the sequence starts or once final
        /// hold is reached.
        /// </summary>
        private void Update()
        {
            if (!isRunning || finalHold)
            {
                return;
            }

            float deltaTime = Time.unscaledDeltaTime;
            TickFadePlaybacks();
            TickScreenPlaybacks(deltaTime);
            TickMousePlaybacks(deltaTime);
            TickWalkingActors(deltaTime);
        }

        /// <summary>
        /// Disabling the component undoes the trailer; when no snapshot was captured this only
        /// releases the render texture and presentation layer.
        /// </summary>
        private void OnDisable()
        {
            if (!applicationQuitting)
            {
                StopAndRestoreInternal();
            }
        }

        private void OnDestroy()
        {
            if (!applicationQuitting)
            {
                StopAndRestoreInternal();
            }
        }

        /// <summary>
        /// During quit, only running coroutines are stopped and actors and overlay are hidden; the
        /// full restore is skipped. applicationQuitting then makes the following OnDisable and
        /// OnDestroy skip it too.
        /// </summary>
        private void OnApplicationQuit()
        {
            applicationQuitting = true;
            StopAllCoroutines();
            DeactivateOwnedActors();
            if (presentationRootObject != null)
            {
                presentationRootObject.SetActive(false);
            }
            isRunning = false;
        }

        /// <summary>
        /// Ignored while inactive, already running or while a sequence handle exists; otherwise
        /// starts the full validate, capture and play sequence.
        /// </summary>
        public void Play()
        {
            if (!isActiveAndEnabled || isRunning || sequenceRoutine != null)
            {
                return;
            }

            StartGuardedSequence(BeginSequence());
        }

        /// <summary>
        /// With a captured snapshot, the current coroutines are stopped and the scene is rebuilt
        /// without capturing again, so restore still returns to the state before the first play.
        /// Without one this is the same as Play.
        /// </summary>
        public void Replay()
        {
            if (!isActiveAndEnabled)
            {
                return;
            }

            if (!snapshotCaptured)
            {
                Play();
                return;
            }

            StopAllCoroutines();
            StartGuardedSequence(ReplaySequence());
        }

        public void StopAndRestore()
        {
            StopAndRestoreInternal();
        }

        /// <summary>
        /// A sequence that finishes on its first step runs ClearSequenceRoutine before
        /// StartCoroutine returns. The launch flags let this method store null instead of a handle
        /// to a finished coroutine.
        /// </summary>
        private void StartGuardedSequence(IEnumerator rootSequence)
        {
            sequenceRoutine = null;
            sequenceLaunchInProgress = true;
            sequenceEndedDuringLaunch = false;
            Coroutine launchedSequence = null;
            try
            {
                launchedSequence = StartCoroutine(RunGuardedSequence(rootSequence));
            }
            finally
            {
                sequenceLaunchInProgress = false;
            }

            sequenceRoutine = sequenceEndedDuringLaunch ? null : launchedSequence;
            sequenceEndedDuringLaunch = false;
        }

        private void ClearSequenceRoutine()
        {
            if (sequenceLaunchInProgress)
            {
                // The sequence may finish before StartCoroutine returns; avoid
                // assigning a stale handle after that synchronous completion.
                sequenceEndedDuringLaunch = true;
            }

            sequenceRoutine = null;
        }

        /// <summary>
        /// Runs a tree of nested IEnumerators on one explicit stack so every MoveNext sits inside
        /// try/catch, which C# does not allow around a yield return. Nested enumerators run
        /// immediately in the same frame; any other yielded value is passed to Unity to wait on. An
        /// exception stops the walk, is logged and triggers a full restore.
        /// </summary>
        private IEnumerator RunGuardedSequence(IEnumerator rootSequence)
        {
            var executionStack = new Stack<IEnumerator>();
            executionStack.Push(rootSequence);
            Exception failure = null;

            while (executionStack.Count > 0 && failure == null)
            {
                IEnumerator current = executionStack.Peek();
                bool hasNext = false;
                object yieldedValue = null;
                try
                {
                    hasNext = current.MoveNext();
                    if (hasNext)
                    {
                        yieldedValue = current.Current;
                    }
                }
                catch (Exception exception)
                {
                    failure = exception;
                }

                if (failure != null)
                {
                    break;
                }

                if (!hasNext)
                {
                    executionStack.Pop();
                    continue;
                }

                // A yielded IEnumerator becomes the new top of the stack, so it runs to completion
                // before its parent resumes, like a nested coroutine but without an extra frame.
                if (yieldedValue is IEnumerator nestedSequence)
                {
                    executionStack.Push(nestedSequence);
                }
                else
                {
                    yield return yieldedValue;
                }
            }

            // A normal finish only clears the handle; trailer mode stays active in final hold
            // until StopAndRestore, Replay or disabling the component.
            if (failure == null)
            {
                ClearSequenceRoutine();
                yield break;
            }

            Debug.LogError("TrailerCafeMomentDirector aborted after an unexpected exception and will restore gameplay state.", this);
            Debug.LogException(failure, this);
            StopAndRestoreInternal();
        }

        /// <summary>
        /// Validation and texture creation happen before anything is captured, so their failures
        /// only log and exit. After CaptureSnapshot, every failure goes through
        /// StopAndRestoreInternal.
        /// </summary>
        private IEnumerator BeginSequence()
        {
            string validationError;
            if (!TryResolveAndValidate(out validationError))
            {
                Debug.LogError("TrailerCafeMomentDirector could not start: " + validationError, this);
                yield break;
            }

            string textureError;
            if (!TryCreateRenderTexture(out textureError))
            {
                Debug.LogError("TrailerCafeMomentDirector could not start: " + textureError, this);
                yield break;
            }

            // The snapshot must be taken before TryEnterTrailerMode alters any scene object.
            // isRunning is raised only after it, so Update never ticks without a state to restore.
            CaptureSnapshot();
            isRunning = true;
            finalHold = false;

            string modeError;
            if (!TryEnterTrailerMode(out modeError))
            {
                Debug.LogError("TrailerCafeMomentDirector could not enter trailer mode: " + modeError, this);
                StopAndRestoreInternal();
                yield break;
            }

            yield return null;
            PrepareScriptedWorld();
            yield return RunScriptedMoment();
        }

        /// <summary>
        /// Reuses the references, geometry and snapshot of the first run without validating again.
        /// The normal image is pointed back at the trailer texture with its current uvRect and the
        /// UI zoom returns to its start pose. Actors and slot visuals are then reset before the
        /// world is prepared again.
        /// </summary>
        private IEnumerator ReplaySequence()
        {
            isRunning = true;
            finalHold = false;
            normalCafeImageSnapshot.ApplyPresentation(normalCafeImage, trailerRenderTexture, normalCafeImage.uvRect);
            ApplyGameplayCameraZoom(0f);
            ClearTrailerPlaybacks();
            DeactivateAndDestroyOwnedActors();
            RestoreMarkerSnapshots();
            yield return null;
            PrepareScriptedWorld();
            yield return RunScriptedMoment();
        }

        /// <summary>
        /// Three timed phases on unscaled time: the camera follows the hero while zooming in, then
        /// holds on the seated hero. Finally it pulls back to the whole cafe while desks are
        /// revealed and the gameplay UI zooms out.
        /// </summary>
        private IEnumerator RunScriptedMoment()
        {
            Vector3 cameraVelocity = Vector3.zero;
            float walkElapsed = 0f;
            float heroFollowSize = GetHeroFollowOrthographicSize();
            float heroSeatedSize = GetHeroSeatedOrthographicSize();

            while (walkElapsed < heroPathDuration)
            {
                // walkProgress runs 0..1 over heroPathDuration. The master curve shapes only the
                // zoom, while the camera target uses the linear progress along the path.
                float walkProgress = heroPathDuration <= 0f ? 1f : Mathf.Clamp01(walkElapsed / heroPathDuration);
                float masterProgress = EvaluateMasterCurve(walkProgress);
                Vector3 heroLocal = EvaluatePath(heroPath, walkProgress);
                Vector3 heroWorld = transform.TransformPoint(heroLocal + new Vector3(heroCameraOffset.x, heroCameraOffset.y, 0f));
                // The camera keeps the z it had at capture time, so only x and y follow the hero.
                heroWorld.z = cameraSnapshot.Position.z;

                if (heroCameraSmoothTime <= 0f)
                {
                    cafeCamera.transform.position = heroWorld;
                }
                else
                {
                    cafeCamera.transform.position = Vector3.SmoothDamp(
                        cafeCamera.transform.position,
                        heroWorld,
                        ref cameraVelocity,
                        heroCameraSmoothTime,
                        float.PositiveInfinity,
                        Time.unscaledDeltaTime);
                }

                // Zoom eases from follow to seated size; with defaults 4.675 and 2.585, a master
                // value of 0.5 gives about 3.63.
                float followSize = Mathf.Lerp(heroFollowSize, heroSeatedSize, masterProgress);
                ApplyCameraFraming(followSize, targetCafeScreenRect);
                walkElapsed += Time.unscaledDeltaTime;
                yield return null;
            }

            // The loop exits before progress reaches 1, so the camera is snapped to the exact seat
            // framing here before the hero is seated.
            Vector3 heroSeatLocalPosition = ToCafeLocal(resolvedHeroSlot.CustomerSeatPoint);
            Vector3 atSeatWorld = transform.TransformPoint(
                heroSeatLocalPosition + new Vector3(heroCameraOffset.x, heroCameraOffset.y, 0f));
            atSeatWorld.z = cameraSnapshot.Position.z;
            cafeCamera.transform.position = atSeatWorld;
            ApplyCameraFraming(heroSeatedSize, targetCafeScreenRect);
            heroActor.SetSeated(
                resolvedHeroSlot.SlotIndex,
                heroSeatLocalPosition,
                GetSeatedSortingOrder(resolvedHeroSlot),
                resolvedHeroSlot.UsesBackLayout);
            // Salts 17 and 19 make the hero's screen and mouse choices repeat for the same seed
            // and slot.
            SetSeatedScreen(resolvedHeroSlot, CreateSlotRandom(resolvedHeroSlot.SlotIndex, 17), useLargeScreen: false);
            SetMouseVisual(resolvedHeroSlot, basicPcVisual, inUse: true, CreateSlotRandom(resolvedHeroSlot.SlotIndex, 19));

            float beatElapsed = 0f;
            // Close-up hold; with seatedBeatSeconds at zero the loop is skipped.
            while (beatElapsed < seatedBeatSeconds)
            {
                beatElapsed += Time.unscaledDeltaTime;
                yield return null;
            }

            // The zoom-out starts from wherever the camera ended the hold and ends at the centre
            // of the cafe renderer bounds, keeping the captured z.
            Vector3 zoomStartPosition = cafeCamera.transform.position;
            Vector3 finalWorldCenter = transform.TransformPoint(cafeLocalRendererBounds.center);
            finalWorldCenter.z = cameraSnapshot.Position.z;
            float finalBaseSize = GetFinalOrthographicSize();
            float zoomElapsed = 0f;
            while (zoomElapsed < zoomOutSeconds)
            {
                float normalizedProgress = Mathf.Clamp01(zoomElapsed / zoomOutSeconds);
                float masterProgress = EvaluateMasterCurve(normalizedProgress);
                cafeCamera.transform.position = Vector3.Lerp(zoomStartPosition, finalWorldCenter, masterProgress);
                float baseSize = Mathf.Lerp(heroSeatedSize, finalBaseSize, masterProgress);
                // The gameplay UI zoom waits until uiRevealStartProgress and then covers the rest
                // of the master progress.
                float gameplayZoomProgress = masterProgress < uiRevealStartProgress
                    ? 0f
                    : Mathf.InverseLerp(uiRevealStartProgress, 1f, masterProgress);
                ApplyGameplayCameraZoom(gameplayZoomProgress);
                ApplyCameraFraming(baseSize, targetCafeScreenRect);
                // Reveals are keyed to eased master progress, not time, so changing masterCurve
                // moves when desks appear.
                ProcessDeskReveals(masterProgress);

                zoomElapsed += Time.unscaledDeltaTime;
                yield return null;
            }

            // The final frame is applied explicitly because the loop ends before progress 1. All
            // pending desks are revealed and fades completed, actor components are disabled so
            // they stop where they are, and final hold stops Update.
            cafeCamera.transform.position = finalWorldCenter;
            ApplyGameplayCameraZoom(1f);
            ApplyCameraFraming(finalBaseSize, targetCafeScreenRect);
            ProcessDeskReveals(1f);
            CompleteAllFades();
            FreezeOwnedActors();
            finalHold = true;
        }

        /// <summary>
        /// Resolves every scene reference, builds the slot list and computes the screen geometry,
        /// returning false with a message at the first problem. Slot objects, panels and cameras
        /// are not changed here; only this component's fields are filled.
        /// </summary>
        private bool TryResolveAndValidate(out string error)
        {
            error = string.Empty;

            if (pcVisualSet == null)
            {
                error = "PC Visual Set is not assigned.";
                return false;
            }

            // The fallback sprite is required because the override hero path reads its bounds for
            // the actor half width.
            if (customerCharacter == null || customerCharacter.GetFallbackSprite() == null)
            {
                error = "Customer Character is missing or has no usable sprite.";
                return false;
            }

            cafeWorldView = GetComponent<CafeWorldView>();
            if (cafeWorldView == null)
            {
                error = "The director must be attached to the CafeWorld object that owns CafeWorldView.";
                return false;
            }

            // An explicit hero table must lie under this CafeWorld and be active in the hierarchy.
            if (heroSlot != null && !heroSlot.transform.IsChildOf(transform))
            {
                error = "Hero Slot is not a child of this CafeWorld.";
                return false;
            }

            if (heroSlot != null && !heroSlot.gameObject.activeInHierarchy)
            {
                error = "Hero Slot belongs to an inactive table. Choose an active CafeWorld table.";
                return false;
            }

            mainPanelRouter = UnityEngine.Object.FindFirstObjectByType<MainPanelRouter>(FindObjectsInactive.Include);
            if (mainPanelRouter == null || !mainPanelRouter.TryGetPanelRoot(PanelId.CafeView, out cafePanelRoot) || cafePanelRoot == null)
            {
                error = "MainPanelRouter or its CafeView panel is missing.";
                return false;
            }

            // Chooses the CafeView render view. Only views with a source camera and a RawImage
            // count; one with an input surface wins at once, otherwise the last one whose image
            // has a CRT boot controller is kept. Example: views A (boot only) then B (input
            // surface) select B.
            CafeViewRenderTextureView[] views = cafePanelRoot.GetComponentsInChildren<CafeViewRenderTextureView>(true);
            mainCafeRenderTextureView = null;
            normalCafeImage = null;
            for (int index = 0; index < views.Length; index++)
            {
                CafeViewRenderTextureView view = views[index];
                if (view == null || view.SourceCamera == null)
                {
                    continue;
                }

                RawImage image = view.TargetImage != null
                    ? view.TargetImage
                    : view.GetComponent<RawImage>();
                if (image == null)
                {
                    continue;
                }

                bool hasInputSurface = view.GetComponent<CafeViewCameraInputSurface>() != null;
                bool hasBootController = image.GetComponent<CafeViewCRTPowerOnBoot>() != null;
                if (hasInputSurface || hasBootController)
                {
                    mainCafeRenderTextureView = view;
                    normalCafeImage = image;
                    if (hasInputSurface)
                    {
                        break;
                    }
                }
            }

            if (mainCafeRenderTextureView == null || normalCafeImage == null || mainCafeRenderTextureView.SourceCamera == null)
            {
                error = "The normal CafeView RawImage and its Cafe Camera could not be resolved.";
                return false;
            }

            cafeCamera = mainCafeRenderTextureView.SourceCamera;
            if (!cafeCamera.orthographic)
            {
                error = "Cafe Camera must be orthographic.";
                return false;
            }

            cafeCameraController = cafeCamera.GetComponent<CafeViewCameraController>();
            if (cafeCameraController == null)
            {
                error = "CafeViewCameraController is missing from Cafe Camera.";
                return false;
            }

            // The image's root canvas is treated as the Gameplay Canvas.
            Canvas imageCanvas = normalCafeImage.GetComponentInParent<Canvas>(true);
            gameplayCanvas = imageCanvas != null ? imageCanvas.rootCanvas : null;
            gameplayCanvasRect = gameplayCanvas != null ? gameplayCanvas.transform as RectTransform : null;
            if (gameplayCanvas == null || gameplayCanvasRect == null)
            {
                error = "The Gameplay Canvas used by CafeView could not be resolved.";
                return false;
            }

            // Screen Space Camera is required because the UI zoom later moves this canvas into
            // world space in front of its camera, and that camera must be orthographic for the
            // zoom.
            if (gameplayCanvas.renderMode != RenderMode.ScreenSpaceCamera || gameplayCanvas.worldCamera == null)
            {
                error = "Trailer camera zoom requires the Gameplay Canvas to use a Screen Space Camera.";
                return false;
            }

            gameplayCamera = gameplayCanvas.worldCamera;
            if (!gameplayCamera.orthographic)
            {
                error = "The Gameplay Camera must be orthographic for the trailer UI zoom.";
                return false;
            }

            gameplayCanvasScaler = gameplayCanvas.GetComponent<CanvasScaler>();
            // The window must be found first because the geometry step measures both the camera
            // area and the window.
            if (!TryResolveNormalCafeWindow(out error) || !TryUpdateCafePresentationGeometry(out error))
            {
                return false;
            }

            gameRoot = UnityEngine.Object.FindFirstObjectByType<InternetCafeGameRoot>(FindObjectsInactive.Include);
            if (gameRoot == null)
            {
                error = "InternetCafeGameRoot could not be resolved.";
                return false;
            }

            uiRoot = UnityEngine.Object.FindFirstObjectByType<InternetCafeUiRoot>(FindObjectsInactive.Include);
            // Both may be missing; CaptureSnapshot and restore treat a null UI root or panel view
            // as disabled.
            cafeViewPanelView = cafePanelRoot.GetComponentInChildren<CafeViewPanelView>(true);

            // Starting is refused while any CRT power-on under the panel is still playing, and
            // below while a confirmation dialog is visible.
            CafeViewCRTPowerOnBoot[] boots = cafePanelRoot.GetComponentsInChildren<CafeViewCRTPowerOnBoot>(true);
            for (int index = 0; index < boots.Length; index++)
            {
                CafeViewCRTPowerOnBoot boot = boots[index];
                if (boot != null && boot.IsPlaying)
                {
                    error = "CafeView CRT power-on is still playing. Wait for it to finish before starting the trailer moment.";
                    return false;
                }
            }

            ConfirmationDialogView[] dialogs = UnityEngine.Object.FindObjectsByType<ConfirmationDialogView>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);
            for (int index = 0; index < dialogs.Length; index++)
            {
                if (dialogs[index] != null && dialogs[index].IsVisible)
                {
                    error = "A confirmation dialog is open. Close it before starting the trailer moment.";
                    return false;
                }
            }

            // The Basic class visual must have a sprite: the hero's PC uses it, and it is the
            // fallback when a desk has no visual.
            if (!pcVisualSet.TryGetVisual(PcComponentClass.Basic, out basicPcVisual) || basicPcVisual == null || basicPcVisual.SpriteOverride == null)
            {
                error = "PC Visual Set has no Basic PC sprite override.";
                return false;
            }

            randomPcVisuals.Clear();
            IReadOnlyList<CafeWorldPcClassVisual> classVisuals = pcVisualSet.ClassVisuals;
            if (classVisuals != null)
            {
                for (int index = 0; index < classVisuals.Count; index++)
                {
                    CafeWorldPcClassVisual visual = classVisuals[index];
                    if (visual != null && visual.SpriteOverride != null)
                    {
                        randomPcVisuals.Add(visual);
                    }
                }
            }

            if (randomPcVisuals.Count == 0)
            {
                error = "PC Visual Set has no usable class sprite overrides.";
                return false;
            }

            if (pcVisualSet.BlackScreenSprite == null)
            {
                error = "PC Visual Set has no normal-size black screen sprite.";
                return false;
            }

            if (!HasValidNormalScreen())
            {
                error = "PC Visual Set has no valid normal-size animated screen.";
                return false;
            }

            // Builds one TrailerSlot per valid, non-empty position of each active table's active
            // layout. Problems on the hero table's layout or hero position stop validation;
            // problems elsewhere only log a warning and skip that table or position.
            markers.Clear();
            resolvedHeroSlot = null;
            // Same clamp as the inspector range; 1 selects the middle position of the three.
            int resolvedHeroOffset = Mathf.Clamp(heroSlotOffset, 0, 2);
            CafeWorldPcSlotMarker[] pcSlotMarkers = GetComponentsInChildren<CafeWorldPcSlotMarker>(true);
            for (int markerIndex = 0; markerIndex < pcSlotMarkers.Length; markerIndex++)
            {
                CafeWorldPcSlotMarker tableMarker = pcSlotMarkers[markerIndex];
                if (tableMarker == null || !tableMarker.gameObject.activeInHierarchy)
                {
                    continue;
                }

                // Inactive tables are skipped before their layout is read, so they never
                // contribute slots.
                if (!tableMarker.TryGetActiveLayout(out CafeWorldPcTableLayout tableLayout, out string layoutError))
                {
                    if (tableMarker == heroSlot)
                    {
                        error = "Hero table layout is invalid: " + layoutError + ".";
                        return false;
                    }

                    Debug.LogWarning("Trailer skipped table marker " + tableMarker.name + ": " + layoutError + ".", tableMarker);
                    continue;
                }

                for (int positionIndex = 0; positionIndex < 3; positionIndex++)
                {
                    CafeWorldPcSlotEntry entry = tableLayout.GetSlot(positionIndex);
                    if (entry == null || entry.IsEmpty)
                    {
                        continue;
                    }

                    // The flag passed to TryValidate is true for the front layout and false when
                    // the active layout is the table's BackLayout.
                    if (!entry.TryValidate(!ReferenceEquals(tableLayout, tableMarker.BackLayout), out string entryError))
                    {
                        if (tableMarker == heroSlot && positionIndex == resolvedHeroOffset)
                        {
                            error = "Hero PC position is invalid: " + entryError + ".";
                            return false;
                        }

                        Debug.LogWarning(
                            "Trailer skipped slot " + tableMarker.GetRuntimeSlotIndex(positionIndex) + " on table " +
                            tableMarker.name + ": " + entryError + ".",
                            entry.DebugOwner != null ? entry.DebugOwner : tableMarker);
                        continue;
                    }

                    TrailerSlot marker = new TrailerSlot(
                        tableMarker,
                        entry,
                        positionIndex,
                        ReferenceEquals(tableLayout, tableMarker.BackLayout));
                    markers.Add(marker);
                    if (tableMarker == heroSlot && positionIndex == resolvedHeroOffset)
                    {
                        resolvedHeroSlot = marker;
                    }
                }
            }

            // Sorting by SlotIndex fixes the list order independently of hierarchy order, so the
            // seeded shuffles in BuildRevealPlan give the same plan for the same layout.
            markers.Sort(CompareMarkersBySlotIndex);
            if (heroSlot == null)
            {
                resolvedHeroSlot = markers.Find(marker =>
                    marker.TableMarker.SlotIndex == DefaultHeroTableSlotIndex &&
                    marker.PositionIndex == resolvedHeroOffset);
            }

            // Four markers means the hero plus at least three background slots.
            if (markers.Count < 4 || resolvedHeroSlot == null)
            {
                error = "CafeWorld needs the hero slot and at least three background slots.";
                return false;
            }

            // Slot indexes must be unique, and every slot must have a PC body SpriteRenderer.
            // ApplySlotPresentation sets that renderer's sprite and ApplySlotSorting reads
            // SceneTemplate directly.
            HashSet<int> slotIndexes = new HashSet<int>();
            for (int index = 0; index < markers.Count; index++)
            {
                TrailerSlot marker = markers[index];
                if (!slotIndexes.Add(marker.SlotIndex))
                {
                    error = "CafeWorld contains duplicate slot index " + marker.SlotIndex + ".";
                    return false;
                }

                if (ResolvePcBodyRenderer(marker) == null)
                {
                    error = "Slot " + marker.SlotIndex + " has no Basic PC body SpriteRenderer.";
                    return false;
                }
            }

            // Override route: missing override points are looked up by name, and both are
            // converted to CafeWorld local space once here.
            if (!UsesCafeWorldArrivalRoute)
            {
                resolvedCustomerEntryPoint = customerEntryPoint != null
                    ? customerEntryPoint
                    : FindDescendantByName("CustomerEntry");
                resolvedCustomerAislePoint = customerAislePoint != null
                    ? customerAislePoint
                    : FindDescendantByName("CustomerAisle");
                if (resolvedCustomerEntryPoint == null || resolvedCustomerAislePoint == null)
                {
                    error = "CustomerEntry and CustomerAisle path markers could not be resolved for the trailer overrides.";
                    return false;
                }

                customerEntryLocalPosition = ToCafeLocal(resolvedCustomerEntryPoint);
                customerAisleLocalPosition = ToCafeLocal(resolvedCustomerAislePoint);
            }

            // The bounds are needed for the final camera centre and size; failure means no
            // renderer was found.
            if (!TryCalculateCafeLocalRendererBounds(out cafeLocalRendererBounds))
            {
                error = "CafeWorld renderer bounds could not be calculated.";
                return false;
            }

            // Use the largest integer multiple of 16:9 that fits the screen,
            // so the trailer surface is an exact 16:9 pixel size.
            const int aspectNumerator = 16;
            const int aspectDenominator = 9;
            // Worked examples: a 1920x1080 screen gives min(120, 120) = 120, so 1920x1080. A
            // 2560x1080 screen also gives 120, producing a 1920x1080 surface with 320-pixel side
            // bars.
            int integerScale = Mathf.FloorToInt(Mathf.Min(
                Screen.width / (float)aspectNumerator,
                Screen.height / (float)aspectDenominator));
            if (integerScale <= 0)
            {
                error = "The current screen is too small to create a non-zero 16:9 pixel surface.";
                return false;
            }

            renderTextureWidth = aspectNumerator * integerScale;
            renderTextureHeight = aspectDenominator * integerScale;
            // The exact size is required; there is no fallback to a smaller texture.
            if (renderTextureWidth > SystemInfo.maxTextureSize || renderTextureHeight > SystemInfo.maxTextureSize)
            {
                error = "The exact " + renderTextureWidth + "x" + renderTextureHeight +
                    " 16:9 RenderTexture exceeds this device's maximum texture size of " + SystemInfo.maxTextureSize + ".";
                return false;
            }

            if (!SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGB32))
            {
                error = "This device does not support the required ARGB32 RenderTexture format.";
                return false;
            }

            // Centred inside the screen; for 2560x1080 this is x = 320, y = 0, 1920 wide.
            initialScreenRect = new Rect(
                (Screen.width - renderTextureWidth) * 0.5f,
                (Screen.height - renderTextureHeight) * 0.5f,
                renderTextureWidth,
                renderTextureHeight);

            ResolveCafeRenderComponents();
            return true;
        }

        /// <summary>
        /// Collects every render view in the scene, not only in the panel, that draws from
        /// cafeCamera, and every input surface that sits on such a view. It also collects every CRT
        /// boot component under the CafeView panel. These lists become the behaviour states
        /// captured and toggled later.
        /// </summary>
        private void ResolveCafeRenderComponents()
        {
            cafeRenderTextureViews.Clear();
            CafeViewRenderTextureView[] renderViews = UnityEngine.Object.FindObjectsByType<CafeViewRenderTextureView>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);
            for (int index = 0; index < renderViews.Length; index++)
            {
                CafeViewRenderTextureView view = renderViews[index];
                if (view != null && view.SourceCamera == cafeCamera)
                {
                    cafeRenderTextureViews.Add(view);
                }
            }

            cafeInputSurfaces.Clear();
            CafeViewCameraInputSurface[] inputSurfaces = UnityEngine.Object.FindObjectsByType<CafeViewCameraInputSurface>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);
            for (int index = 0; index < inputSurfaces.Length; index++)
            {
                CafeViewCameraInputSurface surface = inputSurfaces[index];
                CafeViewRenderTextureView view = surface != null ? surface.GetComponent<CafeViewRenderTextureView>() : null;
                if (view != null && view.SourceCamera == cafeCamera)
                {
                    cafeInputSurfaces.Add(surface);
                }
            }

            cafeCrtBoots.Clear();
            CafeViewCRTPowerOnBoot[] boots = cafePanelRoot.GetComponentsInChildren<CafeViewCRTPowerOnBoot>(true);
            for (int index = 0; index < boots.Length; index++)
            {
                if (boots[index] != null)
                {
                    cafeCrtBoots.Add(boots[index]);
                }
            }
        }

        /// <summary>
        /// Creates the exact-size target with 24-bit depth, point filtering, clamped wrap, no
        /// mipmaps and no anti-aliasing. On failure the texture is released and destroyed and the
        /// field is left null.
        /// </summary>
        private bool TryCreateRenderTexture(out string error)
        {
            error = string.Empty;
            trailerRenderTexture = new RenderTexture(renderTextureWidth, renderTextureHeight, 24, RenderTextureFormat.ARGB32)
            {
                name = "Trailer Cafe Moment 16x9",
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                useMipMap = false,
                autoGenerateMips = false,
                antiAliasing = 1
            };

            if (!trailerRenderTexture.Create() || !trailerRenderTexture.IsCreated())
            {
                error = "The exact " + renderTextureWidth + "x" + renderTextureHeight +
                    " RenderTexture could not be created. No lower-resolution fallback was used.";
                trailerRenderTexture.Release();
                Destroy(trailerRenderTexture);
                trailerRenderTexture = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Records everything trailer mode will change, and must run after validation and before
        /// TryEnterTrailerMode. The render owner is looked up here because the camera still targets
        /// its original texture at this point.
        /// </summary>
        private void CaptureSnapshot()
        {
            originalTimeScale = Time.timeScale;
            originalGameRootActive = gameRoot.gameObject.activeSelf;
            originalCafeWorldViewEnabled = cafeWorldView.enabled;
            originalCafeCameraControllerEnabled = cafeCameraController.enabled;
            originalCafeCameraEnabled = cafeCamera.enabled;
            originalUiRootEnabled = uiRoot != null && uiRoot.enabled;
            originalCafeViewPanelEnabled = cafeViewPanelView != null && cafeViewPanelView.enabled;
            originalCursorVisible = Cursor.visible;
            originalCursorLockMode = Cursor.lockState;
            originalPanelId = mainPanelRouter.CurrentPanelId;
            originalCafePanelAvailability = mainPanelRouter.IsPanelAvailable(PanelId.CafeView);
            originalCameraProfile = cafeCameraController.ActiveProfile;
            cameraSnapshot = new CameraSnapshot(cafeCamera);
            gameplayCameraSnapshot = new CameraSnapshot(gameplayCamera);
            gameplayCanvasSnapshot = new GameplayCanvasSnapshot(gameplayCanvas, gameplayCanvasRect, gameplayCanvasScaler);
            normalCafeImageSnapshot = new RawImageSnapshot(normalCafeImage);
            originalCafeRenderOwner = FindCurrentCafeRenderOwner();

            markerSnapshots.Clear();
            // Slots of one table share a marker, so the set keeps one snapshot per table.
            HashSet<CafeWorldPcSlotMarker> snapshottedTableMarkers = new HashSet<CafeWorldPcSlotMarker>();
            for (int index = 0; index < markers.Count; index++)
            {
                CafeWorldPcSlotMarker tableMarker = markers[index].TableMarker;
                if (tableMarker != null && snapshottedTableMarkers.Add(tableMarker))
                {
                    markerSnapshots.Add(new MarkerSnapshot(tableMarker));
                }
            }

            CaptureBehaviourStates(cafeRenderTextureViews, renderTextureViewStates);
            CaptureBehaviourStates(cafeInputSurfaces, inputSurfaceStates);
            CaptureBehaviourStates(cafeCrtBoots, crtBootStates);
            CaptureBehaviourStates(UnityEngine.Object.FindObjectsByType<EventSystem>(FindObjectsInactive.Include, FindObjectsSortMode.None), eventSystemStates);
            // Raycasters are captured from the Gameplay Canvas hierarchy only, inactive ones
            // included.
            CaptureBehaviourStates(gameplayCanvas.GetComponentsInChildren<GraphicRaycaster>(true), raycasterStates);

            cafePanelObjectStates.Clear();
            // Every object under the panel is recorded, because ForceNormalCafeBranch activates
            // and deactivates parts of it. The list is parent-first, so restoring it backwards
            // sets children before parents.
            Transform[] panelTransforms = cafePanelRoot.GetComponentsInChildren<Transform>(true);
            for (int index = 0; index < panelTransforms.Length; index++)
            {
                // This local shadows the component's own transform property inside the loop.
                Transform transform = panelTransforms[index];
                if (transform != null)
                {
                    cafePanelObjectStates.Add(new GameObjectActiveState(transform.gameObject));
                }
            }

            transientUiObjectStates.Clear();
            // A set removes duplicates when one object carries several of these view components.
            HashSet<GameObject> transientObjects = new HashSet<GameObject>();
            AddComponentGameObjects(UnityEngine.Object.FindObjectsByType<TooltipView>(FindObjectsInactive.Include, FindObjectsSortMode.None), transientObjects);
            AddComponentGameObjects(UnityEngine.Object.FindObjectsByType<TutorialTooltipView>(FindObjectsInactive.Include, FindObjectsSortMode.None), transientObjects);
            AddComponentGameObjects(UnityEngine.Object.FindObjectsByType<ConfirmationDialogView>(FindObjectsInactive.Include, FindObjectsSortMode.None), transientObjects);
            foreach (GameObject gameObject in transientObjects)
            {
                transientUiObjectStates.Add(new GameObjectActiveState(gameObject));
            }

            snapshotCaptured = true;
        }

        /// <summary>
        /// Switches the scene into trailer mode. Input, camera controller, CRT boots and render
        /// views are disabled before the camera is retargeted, and the CafeView panel is forced
        /// visible so its rects can be measured again. UI interaction and the cursor are turned
        /// off, the game root is deactivated, and the Cafe Camera is pointed at the trailer
        /// texture. A false result is handled by the caller with a full restore.
        /// </summary>
        private bool TryEnterTrailerMode(out string error)
        {
            error = string.Empty;
            if (uiRoot != null)
            {
                uiRoot.enabled = false;
            }

            SetBehavioursEnabled(inputSurfaceStates, false);
            // Disable the camera controller so it cannot override the scripted
            // camera position and zoom.
            cafeCameraController.enabled = false;
            SetBehavioursEnabled(crtBootStates, false);
            // Render views are turned off before cafeCamera.targetTexture is replaced below.
            DisableCafeRenderTextureViewsSafely();

            if (cafeViewPanelView != null)
            {
                cafeViewPanelView.enabled = false;
            }

            // Availability is set before ShowPanel so the router can show CafeView even if it was
            // unavailable.
            mainPanelRouter.SetPanelAvailable(PanelId.CafeView, true);
            mainPanelRouter.ShowPanel(PanelId.CafeView);
            ForceNormalCafeBranch();

            // Geometry is measured again now that the panel is shown, since validation did not
            // show it before measuring.
            if (!TryUpdateCafePresentationGeometry(out error))
            {
                return false;
            }

            SetGameObjectsActive(transientUiObjectStates, false);
            SetBehavioursEnabled(eventSystemStates, false);
            SetBehavioursEnabled(raycasterStates, false);
            InternetCafeCursorController.SetHand(false);
            Cursor.visible = false;
            // Time scale is forced to 1 for the duration; the captured value is written back at
            // the end of restore.
            Time.timeScale = 1f;

            // The game root is only deactivated when it is active, and restore only toggles it
            // when its flag differs from the captured one.
            if (gameRoot.gameObject.activeSelf)
            {
                gameRoot.gameObject.SetActive(false);
            }

            cafeWorldView.enabled = false;
            cafeCamera.targetTexture = trailerRenderTexture;
            cafeCamera.enabled = true;
            // Full-viewport rect and 16:9 aspect match the texture until ApplyCameraFraming sets
            // the viewport-specific rect and aspect just below.
            cafeCamera.rect = new Rect(0f, 0f, 1f, 1f);
            cafeCamera.aspect = InitialAspect;
            cafeCamera.orthographicSize = GetHeroFollowOrthographicSize();

            // The normal RawImage keeps its captured colour and material but now shows the trailer
            // texture and ignores raycasts.
            normalCafeImageSnapshot.ApplyPresentation(normalCafeImage, trailerRenderTexture, new Rect(0f, 0f, 1f, 1f));
            ApplyCameraFraming(GetHeroFollowOrthographicSize(), targetCafeScreenRect);
            // The gameplay canvas conversion is the last step; if it fails, the caller restores
            // everything captured.
            return TryConfigureGameplayCameraZoom(out error);
        }

        /// <summary>
        /// Builds an overlay canvas under the Gameplay Canvas: a black full-screen image, a window
        /// that copies the normal CafeView window style, a camera area anchored like the normal
        /// viewport, and a RawImage showing the trailer texture. Nothing in it receives input, and
        /// the window is placed over initialScreenRect.
        /// </summary>
        private void CreatePresentationLayer()
        {
            presentationRootObject = new GameObject(
                "Trailer Cafe Moment Presentation",
                typeof(RectTransform),
                typeof(Canvas),
                typeof(CanvasGroup));
            presentationRootObject.layer = gameplayCanvas.gameObject.layer;
            presentationRootRect = presentationRootObject.GetComponent<RectTransform>();
            presentationRootRect.SetParent(gameplayCanvas.transform, false);
            SetFullStretch(presentationRootRect);
            presentationRootRect.pivot = new Vector2(0.5f, 0.5f);

            Canvas presentationCanvas = presentationRootObject.GetComponent<Canvas>();
            presentationCanvas.overrideSorting = true;
            presentationCanvas.sortingLayerID = gameplayCanvas.sortingLayerID;
            // Override sorting keeps the overlay above the gameplay canvas: an order of 0 gives
            // 32000, an order of 31500 gives 32500.
            presentationCanvas.sortingOrder = Mathf.Max(32000, gameplayCanvas.sortingOrder + 1000);

            CanvasGroup group = presentationRootObject.GetComponent<CanvasGroup>();
            group.interactable = false;
            group.blocksRaycasts = false;

            GameObject blackObject = CreateUiObject("Black Background", presentationRootRect, typeof(Image));
            SetFullStretch(blackObject.GetComponent<RectTransform>());
            presentationBlackImage = blackObject.GetComponent<Image>();
            presentationBlackImage.color = Color.black;
            presentationBlackImage.raycastTarget = false;

            GameObject windowObject = CreateUiObject("Cafe View Window", presentationRootRect, typeof(Image));
            presentationWindowRect = windowObject.GetComponent<RectTransform>();
            presentationWindowRect.anchorMin = new Vector2(0.5f, 0.5f);
            presentationWindowRect.anchorMax = new Vector2(0.5f, 0.5f);
            presentationWindowRect.pivot = new Vector2(0.5f, 0.5f);
            presentationWindowImage = windowObject.GetComponent<Image>();
            CopyImageStyle(normalCafeWindowImage, presentationWindowImage);
            presentationWindowImage.raycastTarget = false;

            // Keep the window backing and its camera viewport as separate rects
            // so the RawImage fills the viewport edge-to-edge inside the window.
            GameObject frameObject = CreateUiObject("Cafe View Camera Area", presentationWindowRect);
            presentationFrameRect = frameObject.GetComponent<RectTransform>();
            // Uses the anchors computed by TryUpdateCafePresentationGeometry, so the viewport sits
            // inside the window as it does in the normal UI.
            ConfigurePresentationViewportLayout();

            GameObject cafeImageObject = CreateUiObject("Scripted Cafe View", presentationFrameRect, typeof(RawImage));
            SetFullStretch(cafeImageObject.GetComponent<RectTransform>());
            presentationCafeImage = cafeImageObject.GetComponent<RawImage>();
            presentationCafeImage.texture = trailerRenderTexture;
            presentationCafeImage.color = Color.white;
            presentationCafeImage.raycastTarget = false;
            presentationCafeImage.uvRect = new Rect(0f, 0f, 1f, 1f);

            presentationRootRect.SetAsLastSibling();

            // Layouts are rebuilt first so presentationRootRect.rect is current when screen points
            // are converted.
            Canvas.ForceUpdateCanvases();
            ApplyPresentationWindowForViewport(initialScreenRect);
        }

        /// <summary>
        /// Walks up from the RawImage's parent to the first ancestor with both RectTransform and
        /// Image, stopping before the Gameplay Canvas itself.
        /// </summary>
        private bool TryResolveNormalCafeWindow(out string error)
        {
            error = string.Empty;
            Transform walker = normalCafeImage != null ? normalCafeImage.transform.parent : null;
            while (walker != null && walker != gameplayCanvas.transform)
            {
                RectTransform rect = walker as RectTransform;
                Image image = walker.GetComponent<Image>();
                if (rect != null && image != null)
                {
                    normalCafeWindowRect = rect;
                    normalCafeWindowImage = image;
                    return true;
                }

                walker = walker.parent;
            }

            error = "The normal CafeView RawImage has no parent Image that can be used as its window.";
            return false;
        }

        /// <summary>
        /// Measures both rects in screen space and stores the camera area as anchors within the
        /// window. Example: window (100, 50, 800x600) and camera area (120, 80, 760x520) give
        /// anchorMin (0.025, 0.05) and anchorMax (0.975, 0.9167).
        /// </summary>
        private bool TryUpdateCafePresentationGeometry(out string error)
        {
            error = string.Empty;
            // Layouts are rebuilt first so the world corners read for both rects are current.
            Canvas.ForceUpdateCanvases();
            if (!TryGetScreenRect(normalCafeImage.rectTransform, out targetCafeScreenRect))
            {
                error = "The normal CafeView camera area has no usable screen-space rect.";
                return false;
            }

            if (!TryGetScreenRect(normalCafeWindowRect, out targetCafeWindowScreenRect))
            {
                error = "The normal CafeView window has no usable screen-space rect.";
                return false;
            }

            float windowWidth = targetCafeWindowScreenRect.width;
            float windowHeight = targetCafeWindowScreenRect.height;
            cafeViewportAnchorMin = new Vector2(
                (targetCafeScreenRect.xMin - targetCafeWindowScreenRect.xMin) / windowWidth,
                (targetCafeScreenRect.yMin - targetCafeWindowScreenRect.yMin) / windowHeight);
            cafeViewportAnchorMax = new Vector2(
                (targetCafeScreenRect.xMax - targetCafeWindowScreenRect.xMin) / windowWidth,
                (targetCafeScreenRect.yMax - targetCafeWindowScreenRect.yMin) / windowHeight);

            Vector2 anchorSize = cafeViewportAnchorMax - cafeViewportAnchorMin;
            // Rejects a camera area with almost no size relative to its window, or one more than
            // eight times the window's size on either axis.
            if (anchorSize.x <= 0.001f || anchorSize.y <= 0.001f || anchorSize.x > 8f || anchorSize.y > 8f)
            {
                error = "The CafeView camera area could not be mapped safely into its window.";
                return false;
            }

            ConfigurePresentationViewportLayout();
            return true;
        }

        /// <summary>
        /// Does nothing until the presentation frame exists; zero offsets make the frame match its
        /// anchors exactly.
        /// </summary>
        private void ConfigurePresentationViewportLayout()
        {
            if (presentationFrameRect == null)
            {
                return;
            }

            presentationFrameRect.anchorMin = cafeViewportAnchorMin;
            presentationFrameRect.anchorMax = cafeViewportAnchorMax;
            presentationFrameRect.offsetMin = Vector2.zero;
            presentationFrameRect.offsetMax = Vector2.zero;
            presentationFrameRect.pivot = new Vector2(0.5f, 0.5f);
        }

        /// <summary>
        /// Copies only sprite, material, colour and fill settings; size, position and raycastTarget
        /// are left to the caller.
        /// </summary>
        private static void CopyImageStyle(Image source, Image target)
        {
            if (source == null || target == null)
            {
                return;
            }

            target.sprite = source.sprite;
            target.overrideSprite = source.overrideSprite;
            target.material = source.material;
            target.color = source.color;
            target.type = source.type;
            target.preserveAspect = source.preserveAspect;
            target.fillCenter = source.fillCenter;
            target.fillMethod = source.fillMethod;
            target.fillAmount = source.fillAmount;
            target.fillClockwise = source.fillClockwise;
            target.fillOrigin = source.fillOrigin;
            target.useSpriteMesh = source.useSpriteMesh;
            target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
            target.maskable = source.maskable;
        }

        /// <summary>
        /// Hides the image by zero alpha instead of disabling it, so it keeps its layout, and stops
        /// it taking raycasts.
        /// </summary>
        private void HideNativeCafeImage()
        {
            if (normalCafeImage == null)
            {
                return;
            }

            Color color = normalCafeImage.color;
            color.a = 0f;
            normalCafeImage.color = color;
            normalCafeImage.raycastTarget = false;
        }

        /// <summary>
        /// Points the normal RawImage at the trailer texture with the overlay's uvRect, then hides
        /// the overlay window. It does nothing unless the image, overlay image and texture all
        /// exist.
        /// </summary>
        private void HandoffToNativeCafeImage()
        {
            if (normalCafeImage == null || presentationCafeImage == null || trailerRenderTexture == null)
            {
                return;
            }

            normalCafeImageSnapshot.ApplyPresentation(
                normalCafeImage,
                trailerRenderTexture,
                presentationCafeImage.uvRect);

            if (presentationWindowRect != null)
            {
                presentationWindowRect.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Activates every object from the normal RawImage up to, but not including, the panel
        /// root, then hides other render views under the panel. The whole top-level branch is
        /// hidden when it differs from the RawImage's branch, otherwise just the view's own object.
        /// Example: with panel/Main/Image as the normal image, panel/Alt/View hides Alt while
        /// panel/Main/View2 hides only View2; RestoreCafePanelObjects undoes this.
        /// </summary>
        private void ForceNormalCafeBranch()
        {
            Transform branch = normalCafeImage.transform;
            while (branch != null && branch != cafePanelRoot.transform)
            {
                branch.gameObject.SetActive(true);
                branch = branch.parent;
            }

            for (int index = 0; index < cafeRenderTextureViews.Count; index++)
            {
                CafeViewRenderTextureView view = cafeRenderTextureViews[index];
                if (view == null || view == mainCafeRenderTextureView || !view.transform.IsChildOf(cafePanelRoot.transform))
                {
                    continue;
                }

                Transform viewRoot = GetTopLevelChild(cafePanelRoot.transform, view.transform);
                Transform cafeRoot = GetTopLevelChild(cafePanelRoot.transform, normalCafeImage.transform);
                if (viewRoot != null && cafeRoot != null && viewRoot != cafeRoot)
                {
                    viewRoot.gameObject.SetActive(false);
                }
                else
                {
                    view.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Resets the world for a run: playbacks are cleared, slot objects return to their captured
        /// state, and then every slot is hidden, shared furniture included. Only the hero slot is
        /// shown, with a Basic PC and hidden screens. The hero path, actor, reveal plan and
        /// starting camera pose are then set.
        /// </summary>
        private void PrepareScriptedWorld()
        {
            ClearTrailerPlaybacks();
            revealedTableMarkers.Clear();
            RestoreMarkerSnapshots();
            for (int index = 0; index < markers.Count; index++)
            {
                SetSlotRootsActive(markers[index], false, includeSharedFurniture: true);
            }

            ApplySlotPresentation(resolvedHeroSlot, OccupancyState.Walking, null, basicPcVisual, true);
            // The hero's table counts as revealed, so a background slot on the same table does not
            // activate or fade its shared furniture again.
            revealedTableMarkers.Add(resolvedHeroSlot.TableMarker);
            heroPath = BuildHeroPath();
            // Duration has a 0.01-second floor; a 6.75-unit path at 1.35 units per second gives 5
            // seconds.
            heroPathDuration = Mathf.Max(0.01f, GetPathLength(heroPath) / heroWalkSpeed);
            // The actor starts at the first path point, so heroPath must contain at least one
            // point.
            heroActor = CreateActor(resolvedHeroSlot, TrailerCustomerIdBase, heroPath[0], seated: false);
            heroActor.PlayPath(
                resolvedHeroSlot.SlotIndex,
                heroPath,
                heroPathDuration,
                0f,
                CafeWorldCustomerActorPhase.Arriving);

            BuildRevealPlan();

            Vector3 heroWorld = transform.TransformPoint(heroPath[0] + new Vector3(heroCameraOffset.x, heroCameraOffset.y, 0f));
            heroWorld.z = cameraSnapshot.Position.z;
            cafeCamera.transform.position = heroWorld;
            cafeCamera.transform.rotation = cameraSnapshot.Rotation;
            ApplyCameraFraming(GetHeroFollowOrthographicSize(), targetCafeScreenRect);
            ApplyGameplayCameraZoom(0f);
        }

        /// <summary>
        /// On the arrival route, CafeWorldView builds the path. On the override route the hero goes
        /// from the entry point to a column left of the hero table, then along it to the approach
        /// height, to the approach point and finally to the stand point; all points take the stand
        /// point's z.
        /// </summary>
        private Vector3[] BuildHeroPath()
        {
            Vector3 standLocal = ToCafeLocal(resolvedHeroSlot.CustomerStandPoint);
            Vector3 approachLocal = ToCafeLocal(resolvedHeroSlot.CustomerApproachPoint);

            if (UsesCafeWorldArrivalRoute)
            {
                return cafeWorldView.BuildCustomerArrivalPath(
                    TrailerCustomerIdBase,
                    resolvedHeroSlot.SlotIndex,
                    approachLocal,
                    standLocal);
            }

            Vector3 outsideDoor = new Vector3(customerEntryLocalPosition.x, customerEntryLocalPosition.y, standLocal.z);
            // Half width is at least 0.35 units, or the sprite's half width times the absolute
            // actor scale when larger; extents of 0.3 at scale 1.5 give 0.45.
            float actorHalfWidth = 0.35f;
            Sprite customerSprite = customerCharacter.GetFallbackSprite();
            if (customerSprite != null)
            {
                actorHalfWidth = Mathf.Max(
                    actorHalfWidth,
                    customerSprite.bounds.extents.x * Mathf.Abs(customerCharacter.ActorScale));
            }

            float sideStartX = approachLocal.x - FallbackHeroSideOffset;
            if (TryCalculateSlotFurnitureLocalBounds(resolvedHeroSlot, out Bounds heroFurnitureBounds))
            {
                // Example: furniture min x of 3.0 with half width 0.35 and 0.2 clearance puts the
                // column at x = 2.45.
                sideStartX = heroFurnitureBounds.min.x - actorHalfWidth - HeroSideClearance;
            }

            Vector3 midAisle = new Vector3(sideStartX, outsideDoor.y, standLocal.z);
            Vector3 alignedWithSeat = new Vector3(sideStartX, approachLocal.y, standLocal.z);
            // Consecutive points closer than 0.01 units are merged, so a route where the approach
            // is already in line does not gain a zero-length segment.
            return BuildDistinctPath(outsideDoor, midAisle, alignedWithSeat, approachLocal, standLocal);
        }

        private float GetHeroFollowOrthographicSize()
        {
            return followStartOrthographicSize * HeroFramingPullback;
        }

        private float GetHeroSeatedOrthographicSize()
        {
            return seatedOrthographicSize * HeroFramingPullback;
        }

        /// <summary>
        /// Returns the larger of the configured floor and the size needed to fit the cafe bounds.
        /// The eight corners of the local bounds extents are turned into world offsets and then
        /// into camera orientation, so CafeWorld scale and rotation count. The needed half height
        /// is the larger of the vertical extent and the horizontal extent divided by the viewport
        /// aspect, plus 5 percent.
        /// </summary>
        private float GetFinalOrthographicSize()
        {
            float minimum = Mathf.Lerp(cameraMinimumOrthographicSize, cameraMaximumOrthographicSize, finalZoomOutFraction);
            float viewportAspect = targetCafeScreenRect.height > 0.01f
                ? Mathf.Max(0.01f, targetCafeScreenRect.width / targetCafeScreenRect.height)
                : InitialAspect;

            Bounds cameraRelativeBounds = new Bounds(Vector3.zero, Vector3.zero);
            Quaternion inverseCameraRotation = Quaternion.Inverse(cameraSnapshot.Rotation);
            Vector3 localExtents = cafeLocalRendererBounds.extents;
            for (int xSign = -1; xSign <= 1; xSign += 2)
            {
                for (int ySign = -1; ySign <= 1; ySign += 2)
                {
                    for (int zSign = -1; zSign <= 1; zSign += 2)
                    {
                        Vector3 worldOffset = transform.TransformVector(new Vector3(
                            localExtents.x * xSign,
                            localExtents.y * ySign,
                            localExtents.z * zSign));
                        cameraRelativeBounds.Encapsulate(inverseCameraRotation * worldOffset);
                    }
                }
            }

            float requiredVertical = Mathf.Max(
                cameraRelativeBounds.extents.y,
                cameraRelativeBounds.extents.x / viewportAspect) * 1.05f;
            // ApplyCameraFraming later multiplies the size by this factor for viewports narrower
            // than 16:9, so it is divided out here. Example: extents 12 x 5 at a 4:3 viewport need
            // max(5, 9) x 1.05 = 9.45; divided by 1.333 that gives 7.0875, which framing
            // multiplies back to 9.45.
            float verticalScaleAtInitialAspect = Mathf.Max(1f, InitialAspect / viewportAspect);
            float pullbackToFitRenderers = requiredVertical / verticalScaleAtInitialAspect;
            return Mathf.Max(minimum, pullbackToFitRenderers);
        }

        /// <summary>
        /// Background walker route for one slot; customerSequence is the reveal index, which gives
        /// each walker its own arrival id and lane.
        /// </summary>
        private Vector3[] BuildBackgroundPath(TrailerSlot marker, int customerSequence)
        {
            Vector3 standLocal = ToCafeLocal(marker.CustomerStandPoint);
            Vector3 approachLocal = ToCafeLocal(marker.CustomerApproachPoint);
            if (UsesCafeWorldArrivalRoute)
            {
                return cafeWorldView.BuildCustomerArrivalPath(
                    TrailerCustomerIdBase - 200 - customerSequence,
                    marker.SlotIndex,
                    approachLocal,
                    standLocal);
            }

            Vector3 outsideDoor = new Vector3(customerEntryLocalPosition.x, customerEntryLocalPosition.y, standLocal.z);
            int laneCount = Mathf.Max(1, customerPathLaneCount);
            // Example with 3 lanes: sequence 4 on slot 7 gives 11 mod 3 = 2, offset 2 - 1 = +1
            // lane; with 2 lanes the offsets are -0.5 and +0.5.
            float laneOffset = (Mathf.Abs(customerSequence + marker.SlotIndex) % laneCount) - ((laneCount - 1) * 0.5f);
            float laneX = customerAisleLocalPosition.x + laneOffset * customerPathLaneSpacing;
            Vector3 midAisle = new Vector3(laneX, outsideDoor.y, standLocal.z);
            Vector3 alignedWithSeat = new Vector3(laneX, approachLocal.y, standLocal.z);
            return BuildDistinctPath(outsideDoor, midAisle, alignedWithSeat, approachLocal, standLocal);
        }

        /// <summary>
        /// Builds one RevealEntry per non-hero slot. Reveal order and occupancy come from two
        /// separately seeded shuffles of the SlotIndex-sorted list, so the same seed and layout
        /// give the same order and occupancy. The PC class per desk is drawn from a Guid-seeded
        /// generator and differs between runs.
        /// </summary>
        private void BuildRevealPlan()
        {
            revealEntries.Clear();
            List<TrailerSlot> nonHeroSlots = new List<TrailerSlot>();
            for (int index = 0; index < markers.Count; index++)
            {
                if (!ReferenceEquals(markers[index], resolvedHeroSlot))
                {
                    nonHeroSlots.Add(markers[index]);
                }
            }

            List<TrailerSlot> revealOrder = new List<TrailerSlot>(nonHeroSlots);
            List<TrailerSlot> occupancyOrder = new List<TrailerSlot>(nonHeroSlots);
            Shuffle(revealOrder, new System.Random(deterministicSeed ^ 0x6E91));
            Shuffle(occupancyOrder, new System.Random(deterministicSeed ^ 0x35A7));

            System.Random assignmentRandom = new System.Random(Guid.NewGuid().GetHashCode());
            int remainingCount = nonHeroSlots.Count;
            // Examples: 7 slots give round(3.0) = 3 seated and round(2.0) = 2 walking, leaving 2
            // empty; 4 slots give 2 seated and 1 walking, leaving 1 empty.
            int seatedCount = Mathf.Max(1, Mathf.RoundToInt(remainingCount * 0.42857143f));
            int walkingCount = Mathf.Max(1, Mathf.RoundToInt(remainingCount * 0.2857143f));
            // These two adjustments aim to leave at least one empty desk while keeping at least
            // one seated and one walking customer.
            if (seatedCount + walkingCount > remainingCount - 1)
            {
                walkingCount = Mathf.Max(1, remainingCount - seatedCount - 1);
            }

            if (remainingCount - seatedCount - walkingCount < 1)
            {
                seatedCount = Mathf.Max(1, seatedCount - 1);
            }

            Dictionary<TrailerSlot, OccupancyState> occupancyBySlot = new Dictionary<TrailerSlot, OccupancyState>();
            // The first seatedCount slots of the occupancy order are seated, the next walkingCount
            // walk, and the rest are empty.
            for (int index = 0; index < occupancyOrder.Count; index++)
            {
                OccupancyState state;
                if (index < seatedCount)
                {
                    state = OccupancyState.Seated;
                }
                else if (index < seatedCount + walkingCount)
                {
                    state = OccupancyState.Walking;
                }
                else
                {
                    state = OccupancyState.Empty;
                }

                occupancyBySlot[occupancyOrder[index]] = state;
            }

            for (int index = 0; index < revealOrder.Count; index++)
            {
                // A single entry gets order 0, so it reveals at deskRevealStartProgress.
                float normalizedOrder = revealOrder.Count <= 1
                    ? 0f
                    : index / (float)(revealOrder.Count - 1);
                revealEntries.Add(new RevealEntry
                {
                    Marker = revealOrder[index],
                    Occupancy = occupancyBySlot[revealOrder[index]],
                    PcVisual = randomPcVisuals[assignmentRandom.Next(randomPcVisuals.Count)],
                    RevealProgress = Mathf.Lerp(deskRevealStartProgress, deskRevealEndProgress, normalizedOrder)
                });
            }
        }

        /// <summary>
        /// Called with the eased master progress. Every unrevealed entry whose threshold has been
        /// reached is revealed in this call, so a large jump can reveal several desks in one frame.
        /// Each reveal shows the slot, adds its customer, then fades all newly visible renderers
        /// in.
        /// </summary>
        private void ProcessDeskReveals(float masterProgress)
        {
            for (int index = 0; index < revealEntries.Count; index++)
            {
                RevealEntry entry = revealEntries[index];
                if (entry.Revealed || masterProgress < entry.RevealProgress)
                {
                    continue;
                }

                entry.Revealed = true;
                // HashSet.Add returns true only for the first slot of a table, which is the one
                // that shows and fades the shared furniture.
                bool includeSharedFurniture = revealedTableMarkers.Add(entry.Marker.TableMarker);
                // Salt 101 + index keeps each entry's random choices distinct yet repeatable for
                // the same seed.
                System.Random slotRandom = CreateSlotRandom(entry.Marker.SlotIndex, 101 + index);
                List<FadeColor> fadeTargets = new List<FadeColor>();
                bool useLargeScreenForSlot = ApplySlotPresentation(
                    entry.Marker,
                    entry.Occupancy,
                    slotRandom,
                    entry.PcVisual,
                    includeSharedFurniture);
                CafeWorldCustomerActorView revealedCustomer = null;

                if (entry.Occupancy == OccupancyState.Seated)
                {
                    // Seated customers are created at the seat and seated at once.
                    revealedCustomer = CreateActor(entry.Marker, -980100 - index, ToCafeLocal(entry.Marker.CustomerSeatPoint), false);
                    revealedCustomer.SetSeated(
                        entry.Marker.SlotIndex,
                        ToCafeLocal(entry.Marker.CustomerSeatPoint),
                        GetSeatedSortingOrder(entry.Marker),
                        entry.Marker.UsesBackLayout);
                }
                else if (entry.Occupancy == OccupancyState.Walking)
                {
                    Vector3[] path = BuildBackgroundPath(entry.Marker, index);
                    float duration = Mathf.Max(0.01f, GetPathLength(path) / heroWalkSpeed);
                    // Revealed CafeWorld characters continue walking at their
                    // normal pace after the master reveal has reached 100%.
                    // Their remaining duration therefore extends past the
                    // normal Cafe View camera's full zoom-out window.
                    float walkingZoomOutSeconds = Mathf.Max(
                        0f,
                        zoomOutSeconds * (1f - Mathf.InverseLerp(deskRevealStartProgress, 1f, entry.RevealProgress)));
                    // walkingZoomOutSeconds estimates the zoom time left after this reveal. With 8
                    // seconds, start 0.08 and a reveal at 0.4, InverseLerp gives 0.348 and about
                    // 5.22 seconds remain, so the walk lasts at least 7.22 seconds.
                    duration = Mathf.Max(duration, walkingZoomOutSeconds + 2f);
                    // Caps the starting point so the time left on the path is at least the
                    // remaining zoom plus one second; for a 7.22-second walk that cap is 1 - 6.22
                    // / 7.22, about 0.139.
                    float availableMasterProgress = Mathf.Clamp01(1f - ((walkingZoomOutSeconds + 1f) / duration));
                    // A random start between 8 and 35 percent of the path, never past the cap,
                    // puts the walker partway along its route when it appears.
                    float startProgress = Mathf.Min(Mathf.Lerp(0.08f, 0.35f, (float)slotRandom.NextDouble()), availableMasterProgress);
                    revealedCustomer = CreateActor(entry.Marker, -980200 - index, EvaluatePath(path, startProgress), false);
                    revealedCustomer.PlayPath(
                        entry.Marker.SlotIndex,
                        path,
                        duration,
                        startProgress,
                        CafeWorldCustomerActorPhase.Arriving);
                    // RemainingSeconds counts the unwalked part of the path; TickWalkingActors
                    // seats the customer when it reaches zero.
                    walkingActorPlaybacks.Add(new WalkingActorPlayback
                    {
                        Actor = revealedCustomer,
                        Marker = entry.Marker,
                        PcVisual = entry.PcVisual,
                        UseLargeScreen = useLargeScreenForSlot,
                        RemainingSeconds = duration * (1f - startProgress)
                    });
                }

                // Fade targets are collected after the slot was made active and its screen and
                // mouse set, because AddFadeColor skips inactive, disabled or spriteless
                // renderers.
                CollectFadeColors(entry.Marker, fadeTargets, includeSharedFurniture);
                if (revealedCustomer != null)
                {
                    AddFadeColor(revealedCustomer.GetComponent<SpriteRenderer>(), fadeTargets);
                }

                if (deskFadeSeconds <= 0f)
                {
                    ApplyFadeColors(fadeTargets, 1f);
                }
                else
                {
                    // Alpha zero is applied now so the newly shown desk is invisible on this
                    // frame; TickFadePlaybacks brings it back from the next Update.
                    ApplyFadeColors(fadeTargets, 0f);
                    fadePlaybacks.Add(new FadePlayback
                    {
                        Colors = fadeTargets,
                        StartTime = Time.unscaledTime,
                        Duration = deskFadeSeconds
                    });
                }
            }
        }

        /// <summary>
        /// Shows a slot and styles it for an occupancy: objects are activated, the PC body sprite
        /// chosen, sorting applied, and screen and mouse set. Returns whether the large screen was
        /// chosen, so a walker can reuse it when seated. A null random falls back to fixed per-slot
        /// salts 53 and 59.
        /// </summary>
        private bool ApplySlotPresentation(
            TrailerSlot marker,
            OccupancyState occupancy,
            System.Random random,
            CafeWorldPcClassVisual pcVisual,
            bool includeSharedFurniture)
        {
            SetSlotRootsActive(marker, true, includeSharedFurniture);
            CafeWorldPcClassVisual resolvedPcVisual = pcVisual != null ? pcVisual : basicPcVisual;
            SpriteRenderer pcBodyRenderer = ResolvePcBodyRenderer(marker);
            // A back-layout slot that already has a body sprite keeps it; front slots and
            // spriteless back slots get the class sprite.
            bool preserveBackPcPose = marker.UsesBackLayout && pcBodyRenderer.sprite != null;
            if (!preserveBackPcPose)
            {
                pcBodyRenderer.sprite = resolvedPcVisual.SpriteOverride;
            }

            pcBodyRenderer.enabled = true;
            ApplySlotSorting(marker);

            bool useLargeScreen = ShouldUseLargeScreen(marker, resolvedPcVisual);
            if (occupancy == OccupancyState.Empty)
            {
                SetWaitingScreen(marker, useLargeScreen);
            }
            else if (occupancy == OccupancyState.Seated)
            {
                SetSeatedScreen(marker, random != null ? random : CreateSlotRandom(marker.SlotIndex, 53), useLargeScreen);
            }
            else
            {
                SetArrivingScreen(marker);
            }

            SetMouseVisual(
                marker,
                resolvedPcVisual,
                occupancy == OccupancyState.Seated,
                random != null ? random : CreateSlotRandom(marker.SlotIndex, 59));
            return useLargeScreen;
        }

        /// <summary>
        /// Toggles the slot's furniture, its scene template and its mouse object, and the shared
        /// table furniture only when requested. Null entries are skipped.
        /// </summary>
        private void SetSlotRootsActive(TrailerSlot marker, bool active, bool includeSharedFurniture)
        {
            if (marker == null)
            {
                return;
            }

            GameObject[] furnitureObjects = marker.FurnitureObjects;
            if (furnitureObjects != null)
            {
                for (int index = 0; index < furnitureObjects.Length; index++)
                {
                    if (furnitureObjects[index] != null)
                    {
                        furnitureObjects[index].SetActive(active);
                    }
                }
            }

            if (includeSharedFurniture)
            {
                GameObject[] sharedFurnitureObjects = marker.SharedFurnitureObjects;
                if (sharedFurnitureObjects != null)
                {
                    for (int index = 0; index < sharedFurnitureObjects.Length; index++)
                    {
                        if (sharedFurnitureObjects[index] != null)
                        {
                            sharedFurnitureObjects[index].SetActive(active);
                        }
                    }
                }
            }

            if (marker.SceneTemplate != null)
            {
                marker.SceneTemplate.SetActive(active);
            }

            if (marker.MouseRenderer != null)
            {
                marker.MouseRenderer.gameObject.SetActive(active);
            }
        }

        /// <summary>
        /// Front-layout slots sort from their own base order plus the chair or table offset.
        /// Back-layout slots put all table furniture on the table order and chairs two below it.
        /// Scene-template renderers go on the PC order, with both screen renderers one above it.
        /// </summary>
        private void ApplySlotSorting(TrailerSlot marker)
        {
            int baseOrder = GetSlotBaseSortingOrder(marker);

            GameObject[] furnitureObjects = marker.FurnitureObjects;
            if (furnitureObjects != null)
            {
                for (int objectIndex = 0; objectIndex < furnitureObjects.Length; objectIndex++)
                {
                    GameObject furnitureObject = furnitureObjects[objectIndex];
                    if (furnitureObject == null)
                    {
                        continue;
                    }

                    SpriteRenderer[] renderers = furnitureObject.GetComponentsInChildren<SpriteRenderer>(true);
                    // A renderer counts as a chair when its name or any ancestor's name up to the
                    // scene root contains chair, ignoring case.
                    bool rootIsChair = ContainsChairName(furnitureObject.transform);
                    for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
                    {
                        SpriteRenderer renderer = renderers[rendererIndex];
                        bool isChair = rootIsChair || ContainsChairName(renderer.transform);
                        renderer.sortingOrder = marker.UsesBackLayout
                            ? GetTableSortingOrder(marker) + (isChair ? -2 : 0)
                            : baseOrder + (isChair ? chairSortingOffset : tableSortingOffset);
                    }
                }
            }

            GameObject[] sharedFurnitureObjects = marker.SharedFurnitureObjects;
            if (sharedFurnitureObjects != null)
            {
                for (int objectIndex = 0; objectIndex < sharedFurnitureObjects.Length; objectIndex++)
                {
                    GameObject furnitureObject = sharedFurnitureObjects[objectIndex];
                    if (furnitureObject == null)
                    {
                        continue;
                    }

                    SpriteRenderer[] renderers = furnitureObject.GetComponentsInChildren<SpriteRenderer>(true);
                    for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
                    {
                        renderers[rendererIndex].sortingOrder = marker.UsesBackLayout
                            ? GetTableSortingOrder(marker)
                            : baseOrder + tableSortingOffset;
                    }
                }
            }

            // SceneTemplate is read without a null check; every slot passed validation with a PC
            // body renderer, which requires a scene template.
            SpriteRenderer[] sceneRenderers = marker.SceneTemplate.GetComponentsInChildren<SpriteRenderer>(true);
            for (int rendererIndex = 0; rendererIndex < sceneRenderers.Length; rendererIndex++)
            {
                SpriteRenderer renderer = sceneRenderers[rendererIndex];
                renderer.sortingOrder = renderer == marker.ScreenRenderer || renderer == marker.LargeScreenRenderer
                    ? GetPcSortingOrder(marker) + 1
                    : GetPcSortingOrder(marker);
            }

            if (marker.MouseRenderer != null)
            {
                marker.MouseRenderer.sortingOrder = GetPcSortingOrder(marker);
            }
        }

        /// <summary>
        /// Sort depth comes from world y: lower objects get larger orders and draw in front.
        /// Back-layout slots use the ground line of the shared table furniture, front slots the
        /// ground line of their chairs only.
        /// </summary>
        private int GetSlotBaseSortingOrder(TrailerSlot marker)
        {
            // Sort by the furniture ground line when one is available; otherwise
            // fall back to the customer stand point, the table, or this object.
            if (CafeWorldView.TryGetFurnitureGroundY(
                marker.UsesBackLayout ? marker.SharedFurnitureObjects : marker.FurnitureObjects,
                chairsOnly: !marker.UsesBackLayout,
                out float furnitureGroundY))
            {
                return worldSortingBaseOrder +
                    Mathf.RoundToInt(-furnitureGroundY * Mathf.Max(1f, worldSortingUnitsPerY));
            }

            // Fallback chain: stand point, then table marker, then this object; y = 2 with the
            // defaults gives 10000 - 256 = 9744.
            float sortingY = marker.CustomerStandPoint != null
                ? marker.CustomerStandPoint.position.y
                : marker.TableMarker != null
                    ? marker.TableMarker.transform.position.y
                    : transform.position.y;
            return worldSortingBaseOrder + Mathf.RoundToInt(-sortingY * Mathf.Max(1f, worldSortingUnitsPerY));
        }

        /// <summary>
        /// All slots of one table share a table order: the slot with the lowest PositionIndex among
        /// that table's validated markers supplies the base.
        /// </summary>
        private int GetTableSortingOrder(TrailerSlot marker)
        {
            TrailerSlot tableRoot = marker;
            for (int index = 0; index < markers.Count; index++)
            {
                TrailerSlot candidate = markers[index];
                if (candidate != null && ReferenceEquals(candidate.TableMarker, marker.TableMarker) &&
                    candidate.PositionIndex < tableRoot.PositionIndex)
                {
                    tableRoot = candidate;
                }
            }

            return GetSlotBaseSortingOrder(tableRoot) + tableSortingOffset;
        }

        /// <summary>
        /// A null marker yields 0. Example for a back slot: base 9744 gives front order 9760, and
        /// with a table order of 9744 the result is max(9760, 9745) = 9760.
        /// </summary>
        private int GetPcSortingOrder(TrailerSlot marker)
        {
            if (marker == null)
            {
                return 0;
            }

            int baseOrder = GetSlotBaseSortingOrder(marker);
            int frontOrder = baseOrder + pcSortingOffset;
            if (!marker.UsesBackLayout)
            {
                return frontOrder;
            }

            // Back-layout PCs stay at least one step above their table.
            int tableOrder = GetTableSortingOrder(marker);
            return Mathf.Max(frontOrder, tableOrder + 1);
        }

        /// <summary>
        /// Back-layout customers sit one order below their table so the desk draws over them;
        /// front-layout customers use base plus seatedCustomerSortingOffset.
        /// </summary>
        private int GetSeatedSortingOrder(TrailerSlot marker)
        {
            return marker != null && marker.UsesBackLayout
                ? GetTableSortingOrder(marker) - 1
                : GetSlotBaseSortingOrder(marker) + seatedCustomerSortingOffset;
        }

        /// <summary>
        /// Creates a customer actor as a child of the CafeWorld at a local position, copying this
        /// object's layer and the PC body's sorting layer. The five-step back-seat mode is only
        /// turned on for back-layout slots with seat, stand and approach points. Every actor is
        /// added to ownedActors so restore and replay destroy it.
        /// </summary>
        private CafeWorldCustomerActorView CreateActor(TrailerSlot marker, int customerId, Vector3 localPosition, bool seated)
        {
            GameObject actorObject = new GameObject(
                "Trailer Customer " + Mathf.Abs(customerId),
                typeof(SpriteRenderer),
                typeof(CafeWorldCustomerActorView))
            {
                layer = gameObject.layer
            };
            actorObject.transform.SetParent(transform, false);
            actorObject.transform.localPosition = localPosition;

            CafeWorldCustomerActorView actor = actorObject.GetComponent<CafeWorldCustomerActorView>();
            actor.Initialize(customerId, marker.SlotIndex, customerCharacter);
            bool usesFiveStepSeatedBack = marker.UsesBackLayout &&
                marker.CustomerSeatPoint != null &&
                marker.CustomerStandPoint != null &&
                marker.CustomerApproachPoint != null;
            actor.SetSeatSideSteps(
                usesFiveStepSeatedBack,
                ToCafeLocal(marker.CustomerSeatPoint),
                ToCafeLocal(marker.CustomerStandPoint),
                ToCafeLocal(marker.CustomerApproachPoint),
                usesFiveStepSeatedBack ? GetSeatedSortingOrder(marker) : 0);
            actor.ConfigureSorting(worldSortingBaseOrder, worldSortingUnitsPerY, walkingCustomerSortingOffset);

            SpriteRenderer actorRenderer = actorObject.GetComponent<SpriteRenderer>();
            SpriteRenderer pcBodyRenderer = ResolvePcBodyRenderer(marker);
            if (pcBodyRenderer != null)
            {
                actorRenderer.sortingLayerID = pcBodyRenderer.sortingLayerID;
            }

            if (seated)
            {
                actor.SetSeated(marker.SlotIndex, localPosition, GetSeatedSortingOrder(marker), marker.UsesBackLayout);
            }

            ownedActors.Add(actor);
            return actor;
        }

        /// <summary>
        /// Both screens are hidden and any animation playback on them removed, so nothing is shown
        /// while the customer is still walking in.
        /// </summary>
        private void SetArrivingScreen(TrailerSlot marker)
        {
            RemoveScreenPlayback(marker.ScreenRenderer);
            RemoveScreenPlayback(marker.LargeScreenRenderer);

            if (marker.ScreenRenderer != null)
            {
                marker.ScreenRenderer.gameObject.SetActive(false);
            }

            if (marker.LargeScreenRenderer != null)
            {
                marker.LargeScreenRenderer.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Front slots show a black, black-tinted screen in the chosen size and hide the other
        /// size; back slots show no screen.
        /// </summary>
        private void SetWaitingScreen(TrailerSlot marker, bool useLargeScreen)
        {
            if (marker.UsesBackLayout)
            {
                SetArrivingScreen(marker);
                return;
            }

            RemoveScreenPlayback(marker.ScreenRenderer);
            RemoveScreenPlayback(marker.LargeScreenRenderer);
            SpriteRenderer renderer = ResolveScreenRenderer(marker, useLargeScreen);
            SetScreenRendererActive(ResolveScreenRenderer(marker, !useLargeScreen), false);
            renderer.gameObject.SetActive(true);
            renderer.enabled = true;
            renderer.sprite = pcVisualSet.GetBlackScreenSprite(useLargeScreen) ?? pcVisualSet.BlackScreenSprite;
            renderer.color = Color.black;
            renderer.sortingOrder = GetPcSortingOrder(marker) + 1;
        }

        /// <summary>
        /// Front slots show a random animated screen in the chosen size, starting at frame 0 and
        /// registered for ticking. If the pool has no usable screen, the black sprite is shown with
        /// no playback. Back slots show no screen.
        /// </summary>
        private void SetSeatedScreen(TrailerSlot marker, System.Random random, bool useLargeScreen)
        {
            if (marker.UsesBackLayout)
            {
                SetArrivingScreen(marker);
                return;
            }

            RemoveScreenPlayback(marker.ScreenRenderer);
            RemoveScreenPlayback(marker.LargeScreenRenderer);
            SpriteRenderer renderer = ResolveScreenRenderer(marker, useLargeScreen);
            SetScreenRendererActive(ResolveScreenRenderer(marker, !useLargeScreen), false);
            CafeWorldPcScreenDefinition normalScreen = PickNormalScreen(random, useLargeScreen);

            renderer.gameObject.SetActive(true);
            renderer.enabled = true;
            renderer.color = Color.white;
            renderer.sortingOrder = GetPcSortingOrder(marker) + 1;

            if (normalScreen == null)
            {
                renderer.sprite = pcVisualSet.GetBlackScreenSprite(useLargeScreen) ?? pcVisualSet.BlackScreenSprite;
                return;
            }

            renderer.sprite = normalScreen.GetValidFrame(0);

            screenPlaybacks.Add(new ScreenPlayback
            {
                Renderer = renderer,
                Definition = normalScreen
            });
        }

        /// <summary>
        /// Advances every screen by whole frame steps and carries the remainder. At 8 frames per
        /// second each frame lasts 0.125 seconds, so a 0.3-second delta advances two frames and
        /// keeps 0.05. Entries whose renderer or definition is gone, or whose object is inactive,
        /// are dropped.
        /// </summary>
        private void TickScreenPlaybacks(float deltaTime)
        {
            float frameDuration = 1f / pcVisualSet.ScreenFramesPerSecond;
            for (int index = screenPlaybacks.Count - 1; index >= 0; index--)
            {
                ScreenPlayback playback = screenPlaybacks[index];
                if (playback.Renderer == null || playback.Definition == null || !playback.Renderer.gameObject.activeInHierarchy)
                {
                    screenPlaybacks.RemoveAt(index);
                    continue;
                }

                playback.Elapsed += deltaTime;
                while (playback.Elapsed >= frameDuration)
                {
                    playback.Elapsed -= frameDuration;
                    playback.FrameIndex++;
                }

                // FrameIndex keeps increasing; GetValidFrame receives the raw count.
                playback.Renderer.sprite = playback.Definition.GetValidFrame(playback.FrameIndex);
            }
        }

        /// <summary>
        /// Without frames for this class and layout, the scene's original mouse sprite stays as a
        /// static image and the slot warns once. With frames, an idle mouse shows frame 0; a mouse
        /// in use with two or more frames starts at a random frame in a moving phase of random
        /// length.
        /// </summary>
        private void SetMouseVisual(TrailerSlot marker, CafeWorldPcClassVisual pcVisual, bool inUse, System.Random random)
        {
            if (marker == null || marker.MouseRenderer == null)
            {
                return;
            }

            RemoveMousePlayback(marker.MouseRenderer);
            CafeWorldMouseFrameSet frameSet = null;
            if (pcVisualSet == null ||
                pcVisual == null ||
                !pcVisualSet.TryGetMouseFrames(pcVisual.ClassId, marker.UsesBackLayout, out frameSet))
            {
                marker.MouseRenderer.sprite = marker.FallbackMouseSprite;
                marker.MouseRenderer.enabled = marker.MouseRenderer.sprite != null;
                if (warnedMissingMouseFrameSlots.Add(marker.SlotIndex))
                {
                    Debug.LogWarning(
                        "Trailer slot " + marker.SlotIndex + " has no " +
                        (marker.UsesBackLayout ? "Back" : "Front") +
                        " mouse frames for its PC class. The scene mouse sprite will remain static.",
                        marker.MouseRenderer);
                }

                return;
            }

            marker.MouseRenderer.sprite = frameSet.GetValidFrame(0) ?? marker.FallbackMouseSprite;
            marker.MouseRenderer.enabled = marker.MouseRenderer.sprite != null;
            if (!inUse || frameSet.ValidFrameCount <= 1)
            {
                return;
            }

            System.Random resolvedRandom = random != null ? random : CreateSlotRandom(marker.SlotIndex, 61);
            int selectedFrame = resolvedRandom.Next(frameSet.ValidFrameCount);
            marker.MouseRenderer.sprite = frameSet.GetValidFrame(selectedFrame);
            mousePlaybacks.Add(new MousePlayback
            {
                Renderer = marker.MouseRenderer,
                Frames = frameSet,
                Random = resolvedRandom,
                FrameIndex = selectedFrame,
                Moving = true,
                PhaseRemainingSeconds = NextMouseDuration(resolvedRandom, pcVisualSet.MouseMovingDurationSeconds)
            });
        }

        /// <summary>
        /// Each mouse alternates moving and resting phases of random length. A phase change resets
        /// to frame 0; during a moving phase frames advance and wrap modulo the frame count, while
        /// a resting phase holds frame 0.
        /// </summary>
        private void TickMousePlaybacks(float deltaTime)
        {
            float safeDeltaTime = Mathf.Max(0f, deltaTime);
            float frameDuration = 1f / pcVisualSet.MouseFramesPerSecond;
            for (int index = mousePlaybacks.Count - 1; index >= 0; index--)
            {
                MousePlayback playback = mousePlaybacks[index];
                if (playback.Renderer == null || playback.Frames == null || !playback.Renderer.gameObject.activeInHierarchy)
                {
                    mousePlaybacks.RemoveAt(index);
                    continue;
                }

                // At most one phase change happens per tick, even when the delta exceeds the phase
                // length.
                playback.PhaseRemainingSeconds -= safeDeltaTime;
                if (playback.PhaseRemainingSeconds <= 0f)
                {
                    playback.Moving = !playback.Moving;
                    playback.PhaseRemainingSeconds = NextMouseDuration(
                        playback.Random,
                        playback.Moving
                            ? pcVisualSet.MouseMovingDurationSeconds
                            : pcVisualSet.MouseRestDurationSeconds);
                    playback.Elapsed = 0f;
                    playback.FrameIndex = 0;
                    playback.Renderer.sprite = playback.Frames.GetValidFrame(0);
                }

                if (playback.Moving)
                {
                    playback.Elapsed += safeDeltaTime;
                    while (playback.Elapsed >= frameDuration)
                    {
                        playback.Elapsed -= frameDuration;
                        playback.FrameIndex = (playback.FrameIndex + 1) % playback.Frames.ValidFrameCount;
                    }

                    playback.Renderer.sprite = playback.Frames.GetValidFrame(playback.FrameIndex);
                }
            }
        }

        /// <summary>
        /// The range may be given in either order and is floored at 0.01 seconds. Example: (2, 0.5)
        /// with sample 0.25 gives 0.5 + 1.5 x 0.25 = 0.875. Without a random, the midpoint is used.
        /// </summary>
        private static float NextMouseDuration(System.Random random, Vector2 range)
        {
            float minimum = Mathf.Max(0.01f, Mathf.Min(range.x, range.y));
            float maximum = Mathf.Max(minimum, Mathf.Max(range.x, range.y));
            float sample = random != null ? (float)random.NextDouble() : 0.5f;
            return Mathf.Lerp(minimum, maximum, sample);
        }

        private void TickWalkingActors(float deltaTime)
        {
            // Seat each walking customer once its walk time has run out.
            for (int index = walkingActorPlaybacks.Count - 1; index >= 0; index--)
            {
                WalkingActorPlayback playback = walkingActorPlaybacks[index];
                if (playback.Actor == null || playback.Marker == null)
                {
                    walkingActorPlaybacks.RemoveAt(index);
                    continue;
                }

                playback.RemainingSeconds -= deltaTime;
                if (playback.RemainingSeconds > 0f)
                {
                    continue;
                }

                // When time runs out, the walker is seated and its desk switches to a seated
                // screen of the size chosen at reveal and an animated mouse. Salts 211 and 223
                // keep those choices repeatable per slot.
                Vector3 seatLocal = ToCafeLocal(playback.Marker.CustomerSeatPoint);
                playback.Actor.SetSeated(
                    playback.Marker.SlotIndex,
                    seatLocal,
                    GetSeatedSortingOrder(playback.Marker),
                    playback.Marker.UsesBackLayout);
                SetSeatedScreen(
                    playback.Marker,
                    CreateSlotRandom(playback.Marker.SlotIndex, 211),
                    playback.UseLargeScreen);
                SetMouseVisual(
                    playback.Marker,
                    playback.PcVisual,
                    inUse: true,
                    CreateSlotRandom(playback.Marker.SlotIndex, 223));
                walkingActorPlaybacks.RemoveAt(index);
            }
        }

        /// <summary>
        /// The large screen is used only for front desks that have one, for classes ordered at or
        /// after Premium, and when the large pool has a black sprite and at least one animated
        /// screen.
        /// </summary>
        private bool ShouldUseLargeScreen(TrailerSlot marker, CafeWorldPcClassVisual visual)
        {
            return marker != null &&
                !marker.UsesBackLayout &&
                marker.LargeScreenRenderer != null &&
                visual != null &&
                visual.ClassId >= PcComponentClass.Premium &&
                pcVisualSet.GetBlackScreenSprite(useBigScreens: true) != null &&
                HasValidNormalScreen(useLargeScreen: true);
        }

        /// <summary>
        /// Falls back to the normal screen renderer when the large one is absent.
        /// </summary>
        private static SpriteRenderer ResolveScreenRenderer(TrailerSlot marker, bool useLargeScreen)
        {
            return useLargeScreen && marker.LargeScreenRenderer != null
                ? marker.LargeScreenRenderer
                : marker.ScreenRenderer;
        }

        private static void SetScreenRendererActive(SpriteRenderer renderer, bool active)
        {
            if (renderer != null)
            {
                renderer.gameObject.SetActive(active);
            }
        }

        /// <summary>
        /// Collects the scene template, mouse and slot furniture, plus the shared furniture for the
        /// first slot of a table.
        /// </summary>
        private void CollectFadeColors(TrailerSlot marker, List<FadeColor> colors, bool includeSharedFurniture)
        {
            AddFadeColors(marker.SceneTemplate, colors);
            AddFadeColor(marker.MouseRenderer, colors);
            GameObject[] furnitureObjects = marker.FurnitureObjects;
            if (furnitureObjects != null)
            {
                for (int index = 0; index < furnitureObjects.Length; index++)
                {
                    AddFadeColors(furnitureObjects[index], colors);
                }
            }

            if (includeSharedFurniture)
            {
                GameObject[] sharedFurnitureObjects = marker.SharedFurnitureObjects;
                if (sharedFurnitureObjects != null)
                {
                    for (int index = 0; index < sharedFurnitureObjects.Length; index++)
                    {
                        AddFadeColors(sharedFurnitureObjects[index], colors);
                    }
                }
            }
        }

        private static void AddFadeColors(GameObject root, List<FadeColor> colors)
        {
            if (root == null)
            {
                return;
            }

            SpriteRenderer[] renderers = root.GetComponentsInChildren<SpriteRenderer>(true);
            for (int index = 0; index < renderers.Length; index++)
            {
                AddFadeColor(renderers[index], colors);
            }
        }

        /// <summary>
        /// Records the renderer's current colour as the fade target. Disabled, spriteless or
        /// inactive renderers are skipped, and a renderer already in the list is not added twice.
        /// </summary>
        private static void AddFadeColor(SpriteRenderer renderer, List<FadeColor> colors)
        {
            if (renderer == null || !renderer.enabled || renderer.sprite == null || !renderer.gameObject.activeInHierarchy)
            {
                return;
            }

            for (int index = 0; index < colors.Count; index++)
            {
                if (ReferenceEquals(colors[index].Renderer, renderer))
                {
                    return;
                }
            }

            colors.Add(new FadeColor
            {
                Renderer = renderer,
                TargetColor = renderer.color
            });
        }

        /// <summary>
        /// Progress comes from unscaled time since the playback began. With 0.55 seconds and 0.275
        /// seconds elapsed, every renderer shows half its target alpha. Finished playbacks are
        /// removed.
        /// </summary>
        private void TickFadePlaybacks()
        {
            for (int index = fadePlaybacks.Count - 1; index >= 0; index--)
            {
                FadePlayback playback = fadePlaybacks[index];
                float progress = playback.Duration <= 0f
                    ? 1f
                    : Mathf.Clamp01((Time.unscaledTime - playback.StartTime) / playback.Duration);
                ApplyFadeColors(playback.Colors, progress);
                if (progress >= 1f)
                {
                    fadePlaybacks.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// Only alpha is interpolated; colour channels stay at the target. A target alpha of 0.8 at
        /// progress 0.5 gives 0.4.
        /// </summary>
        private static void ApplyFadeColors(List<FadeColor> colors, float progress)
        {
            for (int index = 0; index < colors.Count; index++)
            {
                FadeColor fadeColor = colors[index];
                if (fadeColor.Renderer == null)
                {
                    continue;
                }

                Color color = fadeColor.TargetColor;
                color.a = Mathf.Lerp(0f, fadeColor.TargetColor.a, progress);
                fadeColor.Renderer.color = color;
            }
        }

        /// <summary>
        /// Sets every pending fade to full target alpha and drops them, so the final frame has no
        /// partly faded desk.
        /// </summary>
        private void CompleteAllFades()
        {
            for (int index = 0; index < fadePlaybacks.Count; index++)
            {
                ApplyFadeColors(fadePlaybacks[index].Colors, 1f);
            }

            fadePlaybacks.Clear();
        }

        /// <summary>
        /// The texture is 16:9 but the on-screen camera area may not be. The camera draws into a
        /// centred sub-rect with the area's aspect, and the RawImage shows just that part through
        /// uvRect, so nothing is stretched.
        /// </summary>
        private void ApplyCameraFraming(float baseOrthographicSize, Rect screenRect)
        {
            float screenAspect = screenRect.height > 0.01f ? screenRect.width / screenRect.height : InitialAspect;
            screenAspect = Mathf.Max(0.01f, screenAspect);

            Rect cameraRect;
            // Example: a 4:3 area gives width 1.333 / 1.778 = 0.75 and rect (0.125, 0, 0.75, 1); a
            // 2:1 area gives height 0.889 and rect (0, 0.056, 1, 0.889).
            if (screenAspect <= InitialAspect)
            {
                float horizontal = screenAspect / InitialAspect;
                cameraRect = new Rect((1f - horizontal) * 0.5f, 0f, horizontal, 1f);
            }
            else
            {
                float vertical = InitialAspect / screenAspect;
                cameraRect = new Rect(0f, (1f - vertical) * 0.5f, 1f, vertical);
            }

            cafeCamera.rect = cameraRect;
            cafeCamera.aspect = screenAspect;
            // Narrower areas get a larger size so the horizontal coverage of the base size at 16:9
            // is kept: at 4:3 the size is base x 1.333, while wider areas keep the base size.
            cafeCamera.orthographicSize = Mathf.Max(
                baseOrthographicSize,
                baseOrthographicSize * InitialAspect / screenAspect);
            normalCafeImage.uvRect = cameraRect;
        }

        /// <summary>
        /// Converts the Gameplay Canvas into a world-space plane in front of the Gameplay Camera at
        /// its captured plane distance. It then computes a start pose where that camera frames only
        /// the CafeView image, so ApplyGameplayCameraZoom at 0 shows just the cafe and at 1 the
        /// full UI. All pose values come from the snapshots, not the current camera.
        /// </summary>
        private bool TryConfigureGameplayCameraZoom(out string error)
        {
            error = string.Empty;
            // Layouts are rebuilt first so the canvas rect size read below is current.
            Canvas.ForceUpdateCanvases();
            Vector2 originalCanvasSize = gameplayCanvasRect.rect.size;
            if (originalCanvasSize.x <= 1f || originalCanvasSize.y <= 1f)
            {
                error = "The Gameplay Canvas has no usable layout size.";
                return false;
            }

            // Move the Gameplay Canvas into world space at the camera's plane
            // distance so the whole UI can be zoomed by the Gameplay Camera.
            // The CanvasScaler is disabled first so it cannot reset the scale.
            if (gameplayCanvasScaler != null)
            {
                gameplayCanvasScaler.enabled = false;
            }

            gameplayCanvas.renderMode = RenderMode.WorldSpace;
            gameplayCanvas.worldCamera = gameplayCamera;
            gameplayCanvas.overrideSorting = true;
            gameplayCanvas.sortingOrder = 32000;
            gameplayCanvasRect.anchorMin = new Vector2(0.5f, 0.5f);
            gameplayCanvasRect.anchorMax = new Vector2(0.5f, 0.5f);
            gameplayCanvasRect.pivot = new Vector2(0.5f, 0.5f);
            gameplayCanvasRect.sizeDelta = originalCanvasSize;

            // Scale the canvas so it exactly covers the camera's original view.
            float zoomingScaleFactor = gameplayCameraSnapshot.OrthographicSize * 2f / originalCanvasSize.y;
            // Example: captured orthographic size 5.4 and canvas height 1080 give 10.8 / 1080 =
            // 0.01 world units per canvas unit.
            gameplayCanvasRect.localScale = new Vector3(zoomingScaleFactor, zoomingScaleFactor, zoomingScaleFactor);

            Vector3 cameraForward = gameplayCameraSnapshot.Rotation * Vector3.forward;
            float canvasPlaneDistance = gameplayCanvasSnapshot.PlaneDistance;
            Vector3 planePosition = gameplayCameraSnapshot.Position + (cameraForward * canvasPlaneDistance);
            gameplayCanvasRect.SetPositionAndRotation(planePosition, gameplayCameraSnapshot.Rotation);

            // Rebuilt again after the canvas moved, so the image's world corners reflect the new
            // placement.
            Canvas.ForceUpdateCanvases();
            Vector3[] corners = new Vector3[4];
            normalCafeImage.rectTransform.GetWorldCorners(corners);
            // Fit the CafeView picture rectangle exactly.  The surrounding
            // Gameplay UI intentionally remains outside this frustum and
            // therefore moves with the rectangle during the scripted zoom.
            float requiredWidth = Vector3.Distance(corners[0], corners[3]);
            // Corners run bottom-left, top-left, top-right, bottom-right, so 0 to 3 is the width,
            // 0 to 1 the height, and the midpoint of 0 and 2 the centre.
            float requiredHeight = Vector3.Distance(corners[0], corners[1]);
            if (requiredWidth <= 0.001f || requiredHeight <= 0.001f)
            {
                error = "The CafeView area has no usable world-space size.";
                return false;
            }

            Vector3 cafeCenter = (corners[0] + corners[2]) * 0.5f;
            float gameplayAspect = Mathf.Max(0.01f, gameplayCamera.aspect);
            // Start size fits the image in both directions: an image 9.6 x 5.4 units at a 16:9
            // camera needs max(2.7, 4.8 / 1.778) = 2.7.
            gameplayCameraZoomStartOrthographicSize = Mathf.Max(
                requiredHeight * 0.5f,
                (requiredWidth * 0.5f) / gameplayAspect);
            // The camera is placed so the image centre lies on its forward axis at the plane
            // distance.
            gameplayCameraZoomStartPosition = cafeCenter - (cameraForward * canvasPlaneDistance);
            ApplyGameplayCameraZoom(0f);

            return true;
        }

        /// <summary>
        /// Interpolates position and size linearly from the start pose to the snapshot pose, always
        /// using the captured rotation. Does nothing if no gameplay camera was resolved.
        /// </summary>
        private void ApplyGameplayCameraZoom(float progress)
        {
            if (gameplayCamera == null)
            {
                return;
            }

            float clampedProgress = Mathf.Clamp01(progress);
            gameplayCamera.transform.position = Vector3.Lerp(
                gameplayCameraZoomStartPosition,
                gameplayCameraSnapshot.Position,
                clampedProgress);
            gameplayCamera.transform.rotation = gameplayCameraSnapshot.Rotation;

            gameplayCamera.orthographicSize = Mathf.Lerp(
                gameplayCameraZoomStartOrthographicSize,
                gameplayCameraSnapshot.OrthographicSize,
                clampedProgress);
        }

        /// <summary>
        /// Inverts the anchor mapping to place the overlay window around a viewport rect. Example:
        /// a 760 x 520 viewport with anchor size (0.95, 0.8667) gives an 800 x 600 window whose x
        /// starts at 120 - 0.025 x 800 = 100.
        /// </summary>
        private void ApplyPresentationWindowForViewport(Rect viewportScreenRect)
        {
            if (presentationWindowRect == null)
            {
                return;
            }

            Vector2 viewportAnchorSize = cafeViewportAnchorMax - cafeViewportAnchorMin;
            if (viewportAnchorSize.x <= 0.001f || viewportAnchorSize.y <= 0.001f)
            {
                return;
            }

            float windowWidth = viewportScreenRect.width / viewportAnchorSize.x;
            float windowHeight = viewportScreenRect.height / viewportAnchorSize.y;
            Rect windowRect = new Rect(
                viewportScreenRect.xMin - (cafeViewportAnchorMin.x * windowWidth),
                viewportScreenRect.yMin - (cafeViewportAnchorMin.y * windowHeight),
                windowWidth,
                windowHeight);
            ApplyScreenRectToRectTransform(presentationWindowRect, windowRect);
        }

        /// <summary>
        /// Converts the screen rect's corners to local points in the overlay root and sets the
        /// target as a centred box of that size, offset from the root rect's centre. Returns
        /// without change if either corner cannot be converted.
        /// </summary>
        private void ApplyScreenRectToRectTransform(RectTransform target, Rect screenRect)
        {
            if (target == null || presentationRootRect == null)
            {
                return;
            }

            // A Screen Space Overlay canvas converts with no camera; other modes use the canvas
            // camera.
            Camera eventCamera = gameplayCanvas.renderMode == RenderMode.ScreenSpaceOverlay
                ? null
                : gameplayCanvas.worldCamera;
            Vector2 min;
            Vector2 max;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    presentationRootRect,
                    new Vector2(screenRect.xMin, screenRect.yMin),
                    eventCamera,
                    out min) ||
                !RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    presentationRootRect,
                    new Vector2(screenRect.xMax, screenRect.yMax),
                    eventCamera,
                    out max))
            {
                return;
            }

            Vector2 center = (min + max) * 0.5f;
            target.anchorMin = new Vector2(0.5f, 0.5f);
            target.anchorMax = new Vector2(0.5f, 0.5f);
            target.pivot = new Vector2(0.5f, 0.5f);
            target.anchoredPosition = center - presentationRootRect.rect.center;
            target.sizeDelta = new Vector2(Mathf.Abs(max.x - min.x), Mathf.Abs(max.y - min.y));
        }

        /// <summary>
        /// Projects the four world corners to screen space and keeps their axis-aligned bounding
        /// box; rects of one pixel or less in either direction are rejected.
        /// </summary>
        private bool TryGetScreenRect(RectTransform target, out Rect screenRect)
        {
            screenRect = default(Rect);
            if (target == null)
            {
                return false;
            }

            Vector3[] corners = new Vector3[4];
            target.GetWorldCorners(corners);
            Camera eventCamera = gameplayCanvas.renderMode == RenderMode.ScreenSpaceOverlay
                ? null
                : gameplayCanvas.worldCamera;
            Vector2 min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
            Vector2 max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
            for (int index = 0; index < corners.Length; index++)
            {
                Vector2 screenPoint = RectTransformUtility.WorldToScreenPoint(eventCamera, corners[index]);
                min = Vector2.Min(min, screenPoint);
                max = Vector2.Max(max, screenPoint);
            }

            float width = max.x - min.x;
            float height = max.y - min.y;
            if (width <= 1f || height <= 1f)
            {
                return false;
            }

            screenRect = new Rect(min.x, min.y, width, height);
            return true;
        }

        private void SetPresentationBlackAlpha(float alpha)
        {
            if (presentationBlackImage == null)
            {
                return;
            }

            Color color = presentationBlackImage.color;
            color.a = Mathf.Clamp01(alpha);
            presentationBlackImage.color = color;
        }

        /// <summary>
        /// Undoes trailer mode step by step in a fixed order, each step wrapped so one failure does
        /// not stop the rest. Canvas and cameras come back before panels, and the trailer texture
        /// is detached and released before the normal render views return. Controller and profile
        /// are restored before the final camera pose, and the finally block always destroys the
        /// overlay and forgets all captured state.
        /// </summary>
        private void StopAndRestoreInternal()
        {
            if (restoring)
            {
                return;
            }

            restoring = true;
            try
            {
                StopAllCoroutines();
                // The handle is cleared after stopping coroutines so Play can start again.
                ClearSequenceRoutine();
                if (!snapshotCaptured)
                {
                    // Nothing in the scene was changed before a snapshot, so only the texture and
                    // overlay are released.
                    TryRestoreStep(ReleaseOwnedPresentation, "release an uncaptured presentation");
                    return;
                }

                // Cover the presentation with black while the original UI is
                // restored underneath it.
                TryRestoreStep(() =>
                {
                    if (presentationRootObject != null)
                    {
                        presentationRootObject.SetActive(true);
                        SetPresentationBlackAlpha(1f);
                    }
                }, "cover the presentation during restore");

                TryRestoreStep(ClearTrailerPlaybacks, "stop trailer playbacks");
                TryRestoreStep(DeactivateAndDestroyOwnedActors, "release scripted customer actors");
                TryRestoreStep(RestoreMarkerSnapshots, "restore CafeWorld slot visuals");
                TryRestoreStep(() => gameplayCanvasSnapshot.Restore(gameplayCanvas, gameplayCanvasRect, gameplayCanvasScaler), "restore the Gameplay Canvas presentation mode");
                TryRestoreStep(() => gameplayCameraSnapshot.RestorePoseAndProjection(gameplayCamera, true), "restore the Gameplay Camera framing");
                TryRestoreStep(() =>
                {
                    if (cafeCamera == null)
                    {
                        return;
                    }

                    // Detach the trailer texture before the normal render views
                    // are restored.
                    if (cafeCamera.targetTexture == trailerRenderTexture)
                    {
                        cafeCamera.targetTexture = null;
                    }

                    // This first pose restore does not reassign the target texture; the final
                    // camera step below does.
                    cameraSnapshot.RestorePoseAndProjection(cafeCamera, false);
                }, "restore the Cafe Camera pose");
                TryRestoreStep(() =>
                {
                    if (normalCafeImage != null)
                    {
                        normalCafeImageSnapshot.RestoreExceptTexture(normalCafeImage);
                    }
                }, "restore the normal CafeView image");
                TryRestoreStep(RestoreCafePanelObjects, "restore CafeView panel objects");
                TryRestoreStep(() =>
                {
                    // If CafeView was the original panel, it is made available before being shown;
                    // the captured availability is applied afterwards.
                    if (mainPanelRouter != null && originalPanelId == PanelId.CafeView)
                    {
                        mainPanelRouter.SetPanelAvailable(PanelId.CafeView, true);
                    }
                }, "prepare the original UI panel");
                TryRestoreStep(() =>
                {
                    if (mainPanelRouter != null)
                    {
                        mainPanelRouter.ShowPanel(originalPanelId);
                    }
                }, "restore the active UI panel");
                TryRestoreStep(() =>
                {
                    if (mainPanelRouter != null)
                    {
                        mainPanelRouter.SetPanelAvailable(PanelId.CafeView, originalCafePanelAvailability);
                    }
                }, "restore CafeView availability");
                TryRestoreStep(() =>
                {
                    if (cafeViewPanelView == null)
                    {
                        return;
                    }

                    cafeViewPanelView.enabled = originalCafeViewPanelEnabled;
                    // RefreshNow is only called on a panel view that was enabled and is active.
                    if (originalCafeViewPanelEnabled && cafeViewPanelView.gameObject.activeInHierarchy)
                    {
                        cafeViewPanelView.RefreshNow();
                    }
                }, "restore the CafeView panel");
                TryRestoreStep(ReleaseTrailerRenderTexture, "release the trailer RenderTexture");
                TryRestoreStep(RestoreCafeRenderTextureViews, "restore normal CafeView RenderTextures");
                TryRestoreStep(() =>
                {
                    // The captured texture is written back only when the main render view was not
                    // enabled at capture; an enabled main view is left to its own binding.
                    if (normalCafeImage != null && !WasBehaviourEnabled(mainCafeRenderTextureView))
                    {
                        normalCafeImageSnapshot.RestoreTexture(normalCafeImage);
                    }
                }, "restore the normal CafeView texture binding");
                TryRestoreStep(() => RestoreBehaviourStates(crtBootStates), "restore CRT boot components");
                TryRestoreStep(() => RestoreGameObjectStates(transientUiObjectStates), "restore transient UI objects");
                TryRestoreStep(() => RestoreBehaviourStates(raycasterStates), "restore UI raycasters");
                TryRestoreStep(() => RestoreBehaviourStates(eventSystemStates), "restore EventSystems");
                TryRestoreStep(() =>
                {
                    if (uiRoot != null)
                    {
                        uiRoot.enabled = originalUiRootEnabled;
                    }
                }, "restore the UI root");
                TryRestoreStep(() =>
                {
                    // The game root is only toggled when its active flag differs from the captured
                    // one.
                    if (gameRoot != null && gameRoot.gameObject.activeSelf != originalGameRootActive)
                    {
                        gameRoot.gameObject.SetActive(originalGameRootActive);
                    }
                }, "restore the gameplay root");
                TryRestoreStep(() =>
                {
                    if (cafeWorldView == null)
                    {
                        return;
                    }

                    cafeWorldView.enabled = originalCafeWorldViewEnabled;
                    if (originalCafeWorldViewEnabled && cafeWorldView.gameObject.activeInHierarchy)
                    {
                        cafeWorldView.RefreshNow();
                    }
                }, "restore the CafeWorld view");
                TryRestoreStep(() =>
                {
                    if (cafeCameraController != null)
                    {
                        cafeCameraController.enabled = originalCafeCameraControllerEnabled;
                    }
                }, "restore the Cafe Camera controller");
                TryRestoreStep(() => RestoreBehaviourStates(inputSurfaceStates), "restore CafeView input surfaces");
                // The captured profile is reactivated only when the controller was enabled
                // originally.
                TryRestoreStep(() =>
                {
                    if (cafeCameraController != null && originalCafeCameraControllerEnabled)
                    {
                        cafeCameraController.ActivateProfile(originalCameraProfile);
                    }
                }, "restore the Cafe Camera profile");
                TryRestoreStep(() =>
                {
                    if (cafeCamera == null)
                    {
                        return;
                    }

                    // Last camera step: pose, projection and, when one was captured, the original
                    // target texture are written after the controller is back, followed by the
                    // camera's enabled flag.
                    cameraSnapshot.RestorePoseAndProjection(cafeCamera, true);
                    cafeCamera.enabled = originalCafeCameraEnabled;
                }, "restore the final Cafe Camera state");
                TryRestoreStep(() =>
                {
                    InternetCafeCursorController.SetHand(false);
                    Cursor.lockState = originalCursorLockMode;
                    Cursor.visible = originalCursorVisible;
                }, "restore cursor state");
                TryRestoreStep(() => Time.timeScale = originalTimeScale, "restore time scale");
            }
            finally
            {
                // The overlay is destroyed and captured state cleared even if an earlier statement
                // threw; isRunning and finalHold drop so Play can start again.
                TryRestoreStep(ReleasePresentationObject, "release the trailer presentation layer");
                ClearCapturedState();
                isRunning = false;
                finalHold = false;
                restoring = false;
            }
        }

        /// <summary>
        /// Runs one restore action, logging any exception with the step name instead of rethrowing.
        /// </summary>
        private void TryRestoreStep(Action restoreAction, string stepName)
        {
            try
            {
                restoreAction();
            }
            catch (Exception ex)
            {
                Debug.LogError(
                    "TrailerCafeMomentDirector failed to " + stepName + "; remaining restore steps will continue.",
                    this);
                Debug.LogException(ex, this);
            }
        }

        private void ReleaseOwnedPresentation()
        {
            ReleaseTrailerRenderTexture();
            ReleasePresentationObject();
        }

        /// <summary>
        /// The camera is detached first if it still renders into this texture; then the texture is
        /// released, destroyed and forgotten.
        /// </summary>
        private void ReleaseTrailerRenderTexture()
        {
            if (trailerRenderTexture == null)
            {
                return;
            }

            if (cafeCamera != null && cafeCamera.targetTexture == trailerRenderTexture)
            {
                cafeCamera.targetTexture = null;
            }

            trailerRenderTexture.Release();
            Destroy(trailerRenderTexture);
            trailerRenderTexture = null;
        }

        /// <summary>
        /// The root is deactivated before Destroy, which takes effect at the end of the frame, so
        /// it vanishes immediately.
        /// </summary>
        private void ReleasePresentationObject()
        {
            if (presentationRootObject != null)
            {
                presentationRootObject.SetActive(false);
                Destroy(presentationRootObject);
            }

            presentationRootObject = null;
            presentationRootRect = null;
            presentationWindowRect = null;
            presentationFrameRect = null;
            presentationBlackImage = null;
            presentationWindowImage = null;
            presentationCafeImage = null;
        }

        private void RestoreMarkerSnapshots()
        {
            for (int index = 0; index < markerSnapshots.Count; index++)
            {
                markerSnapshots[index].Restore();
            }
        }

        /// <summary>
        /// Reverse capture order restores children before their parents.
        /// </summary>
        private void RestoreCafePanelObjects()
        {
            for (int index = cafePanelObjectStates.Count - 1; index >= 0; index--)
            {
                cafePanelObjectStates[index].Restore();
            }
        }

        /// <summary>
        /// Clears only per-run lists and hero path data; actors, slot visuals and
        /// revealedTableMarkers are handled by their own calls.
        /// </summary>
        private void ClearTrailerPlaybacks()
        {
            revealEntries.Clear();
            fadePlaybacks.Clear();
            screenPlaybacks.Clear();
            mousePlaybacks.Clear();
            walkingActorPlaybacks.Clear();
            warnedMissingMouseFrameSlots.Clear();
            heroActor = null;
            heroPath = null;
            heroPathDuration = 0f;
        }

        /// <summary>
        /// Hides actors without destroying them or clearing the list; used when the application
        /// quits.
        /// </summary>
        private void DeactivateOwnedActors()
        {
            for (int index = 0; index < ownedActors.Count; index++)
            {
                CafeWorldCustomerActorView actor = ownedActors[index];
                if (actor != null)
                {
                    actor.gameObject.SetActive(false);
                }
            }
        }

        private void DeactivateAndDestroyOwnedActors()
        {
            for (int index = 0; index < ownedActors.Count; index++)
            {
                CafeWorldCustomerActorView actor = ownedActors[index];
                if (actor == null)
                {
                    continue;
                }

                actor.gameObject.SetActive(false);
                Destroy(actor.gameObject);
            }

            ownedActors.Clear();
        }

        /// <summary>
        /// Disables each actor component so walkers stop where they are while their sprites stay
        /// visible.
        /// </summary>
        private void FreezeOwnedActors()
        {
            for (int index = 0; index < ownedActors.Count; index++)
            {
                if (ownedActors[index] != null)
                {
                    ownedActors[index].enabled = false;
                }
            }
        }

        /// <summary>
        /// Forgets captured state and per-run lists without writing anything back; runs last in
        /// restore, after actors were destroyed.
        /// </summary>
        private void ClearCapturedState()
        {
            snapshotCaptured = false;
            markerSnapshots.Clear();
            renderTextureViewStates.Clear();
            inputSurfaceStates.Clear();
            crtBootStates.Clear();
            eventSystemStates.Clear();
            raycasterStates.Clear();
            cafePanelObjectStates.Clear();
            transientUiObjectStates.Clear();
            revealEntries.Clear();
            fadePlaybacks.Clear();
            screenPlaybacks.Clear();
            mousePlaybacks.Clear();
            walkingActorPlaybacks.Clear();
            warnedMissingMouseFrameSlots.Clear();
            ownedActors.Clear();
            originalCafeRenderOwner = null;
        }

        /// <summary>
        /// The body renderer is the scene template's own SpriteRenderer unless that is a screen.
        /// Otherwise it is the first descendant renderer, inactive ones included, that is neither
        /// screen.
        /// </summary>
        private SpriteRenderer ResolvePcBodyRenderer(TrailerSlot marker)
        {
            if (marker == null || marker.SceneTemplate == null)
            {
                return null;
            }

            SpriteRenderer sceneRenderer = marker.SceneTemplate.GetComponent<SpriteRenderer>();
            if (sceneRenderer != null &&
                sceneRenderer != marker.ScreenRenderer &&
                sceneRenderer != marker.LargeScreenRenderer)
            {
                return sceneRenderer;
            }

            SpriteRenderer[] renderers = marker.SceneTemplate.GetComponentsInChildren<SpriteRenderer>(true);
            for (int index = 0; index < renderers.Length; index++)
            {
                SpriteRenderer renderer = renderers[index];
                if (renderer != marker.ScreenRenderer && renderer != marker.LargeScreenRenderer)
                {
                    return renderer;
                }
            }

            return null;
        }

        private bool HasValidNormalScreen(bool useLargeScreen = false)
        {
            IReadOnlyList<CafeWorldPcScreenDefinition> pool = GetNormalScreenPool(useLargeScreen);
            if (pool != null)
            {
                for (int index = 0; index < pool.Count; index++)
                {
                    if (pool[index] != null && pool[index].ValidFrameCount > 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Screens with a licence key or without valid frames are excluded, and null is returned
        /// when none remain. Without a random, a new generator seeded with deterministicSeed is
        /// used.
        /// </summary>
        private CafeWorldPcScreenDefinition PickNormalScreen(System.Random random, bool useLargeScreen)
        {
            IReadOnlyList<CafeWorldPcScreenDefinition> pool = GetNormalScreenPool(useLargeScreen);
            List<CafeWorldPcScreenDefinition> validScreens = new List<CafeWorldPcScreenDefinition>();
            if (pool != null)
            {
                for (int index = 0; index < pool.Count; index++)
                {
                    CafeWorldPcScreenDefinition candidate = pool[index];
                    if (candidate != null && candidate.ValidFrameCount > 0 && !candidate.HasLicenceKey)
                    {
                        validScreens.Add(candidate);
                    }
                }
            }

            if (validScreens.Count == 0)
            {
                return null;
            }

            System.Random resolvedRandom = random != null ? random : new System.Random(deterministicSeed);
            return validScreens[resolvedRandom.Next(validScreens.Count)];
        }

        /// <summary>
        /// Large screens come from the BigScreens set, which may be missing.
        /// </summary>
        private IReadOnlyList<CafeWorldPcScreenDefinition> GetNormalScreenPool(bool useLargeScreen)
        {
            if (!useLargeScreen)
            {
                return pcVisualSet.NormalScreens;
            }

            return pcVisualSet.BigScreens == null ? null : pcVisualSet.BigScreens.NormalScreens;
        }

        private void RemoveScreenPlayback(SpriteRenderer renderer)
        {
            for (int index = screenPlaybacks.Count - 1; index >= 0; index--)
            {
                if (screenPlaybacks[index].Renderer == renderer)
                {
                    screenPlaybacks.RemoveAt(index);
                }
            }
        }

        private void RemoveMousePlayback(SpriteRenderer renderer)
        {
            for (int index = mousePlaybacks.Count - 1; index >= 0; index--)
            {
                if (mousePlaybacks[index].Renderer == renderer)
                {
                    mousePlaybacks.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// Combines seed, slot and salt into one seed, so the same three values always give the
        /// same sequence. Example: seed 98, slot 5, salt 17: 98 x 397 = 38906, XOR 5 = 38911, x 397
        /// = 15447667, XOR 17 = 15447650.
        /// </summary>
        private System.Random CreateSlotRandom(int slotIndex, int salt)
        {
            return new System.Random((deterministicSeed * 397 ^ slotIndex) * 397 ^ salt);
        }

        /// <summary>
        /// Bounds cover the enabled, active renderers outside slots, actors and money effects. They
        /// also cover all renderers of every validated slot, inactive and disabled ones included,
        /// so the final shot frames desks that start hidden.
        /// </summary>
        private bool TryCalculateCafeLocalRendererBounds(out Bounds localBounds)
        {
            localBounds = default(Bounds);
            bool hasBounds = false;

            // Collect the enabled renderers of this CafeWorld outside the slot
            // tables, customers and money effects; slot contents are added below.
            Renderer[] renderers = GetComponentsInChildren<Renderer>(false);
            for (int index = 0; index < renderers.Length; index++)
            {
                Renderer renderer = renderers[index];
                if (renderer == null || !renderer.enabled || renderer.GetComponentInParent<CafeWorldPcSlotMarker>() != null || renderer.GetComponentInParent<CafeWorldCustomerActorView>() != null || renderer.GetComponentInParent<CafeWorldMoneyBillBurst>() != null || renderer.GetComponentInParent<CafeWorldFloatingMoneyText>() != null)
                {
                    continue;
                }

                EncapsulateWorldBoundsAsLocal(renderer.bounds, ref localBounds, ref hasBounds);
            }

            for (int index = 0; index < markers.Count; index++)
            {
                TrailerSlot marker = markers[index];
                EncapsulateFurnitureBounds(marker.SharedFurnitureObjects, ref localBounds, ref hasBounds);
                EncapsulateFurnitureBounds(marker.FurnitureObjects, ref localBounds, ref hasBounds);
                EncapsulateFurnitureBounds(new[] { marker.SceneTemplate }, ref localBounds, ref hasBounds);
                if (marker.MouseRenderer != null)
                {
                    EncapsulateWorldBoundsAsLocal(marker.MouseRenderer.bounds, ref localBounds, ref hasBounds);
                }
            }

            return hasBounds;
        }

        /// <summary>
        /// Local bounds of one slot's own and shared furniture; false when they have no renderers.
        /// </summary>
        private bool TryCalculateSlotFurnitureLocalBounds(TrailerSlot marker, out Bounds localBounds)
        {
            localBounds = default(Bounds);
            bool hasBounds = false;
            EncapsulateFurnitureBounds(marker != null ? marker.FurnitureObjects : null, ref localBounds, ref hasBounds);
            EncapsulateFurnitureBounds(marker != null ? marker.SharedFurnitureObjects : null, ref localBounds, ref hasBounds);
            return hasBounds;
        }

        private void EncapsulateFurnitureBounds(GameObject[] furnitureObjects, ref Bounds localBounds, ref bool hasBounds)
        {
            if (furnitureObjects == null)
            {
                return;
            }

            for (int index = 0; index < furnitureObjects.Length; index++)
            {
                GameObject furnitureObject = furnitureObjects[index];
                if (furnitureObject == null)
                {
                    continue;
                }

                Renderer[] renderers = furnitureObject.GetComponentsInChildren<Renderer>(true);
                for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
                {
                    Renderer renderer = renderers[rendererIndex];
                    if (renderer != null)
                    {
                        EncapsulateWorldBoundsAsLocal(renderer.bounds, ref localBounds, ref hasBounds);
                    }
                }
            }
        }

        /// <summary>
        /// Transforms all eight corners of a world box into this object's local space and grows the
        /// running bounds. The first corner seen seeds the bounds, so the initial default value
        /// never enters the result.
        /// </summary>
        private void EncapsulateWorldBoundsAsLocal(Bounds worldBounds, ref Bounds localBounds, ref bool hasBounds)
        {
            Vector3 min = worldBounds.min;
            Vector3 max = worldBounds.max;
            for (int xIndex = 0; xIndex <= 1; xIndex++)
            {
                for (int yIndex = 0; yIndex <= 1; yIndex++)
                {
                    for (int zIndex = 0; zIndex <= 1; zIndex++)
                    {
                        Vector3 worldCorner = new Vector3(
                            xIndex == 0 ? min.x : max.x,
                            yIndex == 0 ? min.y : max.y,
                            zIndex == 0 ? min.z : max.z);
                        Vector3 localCorner = transform.InverseTransformPoint(worldCorner);
                        if (!hasBounds)
                        {
                            localBounds = new Bounds(localCorner, Vector3.zero);
                            hasBounds = true;
                        }
                        else
                        {
                            localBounds.Encapsulate(localCorner);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Case-insensitive exact name match over this object and all descendants, inactive ones
        /// included; the first match in hierarchy order wins.
        /// </summary>
        private Transform FindDescendantByName(string objectName)
        {
            Transform[] descendants = GetComponentsInChildren<Transform>(true);
            for (int index = 0; index < descendants.Length; index++)
            {
                Transform candidate = descendants[index];
                if (candidate != null && string.Equals(candidate.name, objectName, StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// A null target maps to the CafeWorld origin.
        /// </summary>
        private Vector3 ToCafeLocal(Transform target)
        {
            return target != null ? transform.InverseTransformPoint(target.position) : Vector3.zero;
        }

        private float EvaluateMasterCurve(float progress)
        {
            float clamped = Mathf.Clamp01(progress);
            return masterCurve == null || masterCurve.length == 0
                ? Mathf.SmoothStep(0f, 1f, clamped)
                : Mathf.Clamp01(masterCurve.Evaluate(clamped));
        }

        /// <summary>
        /// Interpolates each edge separately between two rects.
        /// </summary>
        private static Rect LerpRect(Rect from, Rect to, float progress)
        {
            return Rect.MinMaxRect(
                Mathf.Lerp(from.xMin, to.xMin, progress),
                Mathf.Lerp(from.yMin, to.yMin, progress),
                Mathf.Lerp(from.xMax, to.xMax, progress),
                Mathf.Lerp(from.yMax, to.yMax, progress));
        }

        /// <summary>
        /// Keeps a point only when it lies more than 0.01 units (squared distance 0.0001) from the
        /// last kept point; null input gives an empty array.
        /// </summary>
        private static Vector3[] BuildDistinctPath(params Vector3[] points)
        {
            List<Vector3> path = new List<Vector3>();
            if (points != null)
            {
                for (int index = 0; index < points.Length; index++)
                {
                    if (path.Count == 0 || (path[path.Count - 1] - points[index]).sqrMagnitude > 0.0001f)
                    {
                        path.Add(points[index]);
                    }
                }
            }

            return path.ToArray();
        }

        private static float GetPathLength(Vector3[] path)
        {
            float total = 0f;
            if (path == null)
            {
                return total;
            }

            for (int index = 1; index < path.Length; index++)
            {
                total += Vector3.Distance(path[index - 1], path[index]);
            }

            return total;
        }

        /// <summary>
        /// Maps progress to a point by distance along the polyline. Example: path (0,0), (3,0),
        /// (3,4) has length 7, and progress 0.5 is 3.5 units in, 0.5 into the second segment,
        /// giving (3, 0.5). An empty path gives zero; one-point and zero-length paths give a path
        /// point.
        /// </summary>
        private static Vector3 EvaluatePath(Vector3[] path, float progress)
        {
            if (path == null || path.Length == 0)
            {
                return Vector3.zero;
            }

            if (path.Length == 1)
            {
                return path[0];
            }

            float pathLength = GetPathLength(path);
            if (pathLength <= 0.0001f)
            {
                return path[path.Length - 1];
            }

            float travelDistance = pathLength * Mathf.Clamp01(progress);
            float accumulated = 0f;
            for (int index = 1; index < path.Length; index++)
            {
                Vector3 from = path[index - 1];
                Vector3 to = path[index];
                float segmentDistance = Vector3.Distance(from, to);
                if (segmentDistance <= 0.0001f)
                {
                    continue;
                }

                if (accumulated + segmentDistance >= travelDistance)
                {
                    return Vector3.Lerp(from, to, (travelDistance - accumulated) / segmentDistance);
                }

                accumulated += segmentDistance;
            }

            return path[path.Length - 1];
        }

        /// <summary>
        /// In-place Fisher-Yates shuffle; the same generator state gives the same order.
        /// </summary>
        private static void Shuffle<T>(List<T> values, System.Random random)
        {
            for (int index = values.Count - 1; index > 0; index--)
            {
                int otherIndex = random.Next(index + 1);
                T value = values[index];
                values[index] = values[otherIndex];
                values[otherIndex] = value;
            }
        }

        /// <summary>
        /// Orders by SlotIndex with null entries last.
        /// </summary>
        private static int CompareMarkersBySlotIndex(TrailerSlot left, TrailerSlot right)
        {
            if (ReferenceEquals(left, right))
            {
                return 0;
            }

            if (left == null)
            {
                return 1;
            }

            if (right == null)
            {
                return -1;
            }

            return left.SlotIndex.CompareTo(right.SlotIndex);
        }

        private static bool ContainsChairName(Transform target)
        {
            for (Transform walker = target; walker != null; walker = walker.parent)
            {
                if (walker.name.IndexOf("chair", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the child of root that contains descendant; root/A/B/C gives A. Null when
        /// descendant is not under root or is root itself.
        /// </summary>
        private static Transform GetTopLevelChild(Transform root, Transform descendant)
        {
            if (root == null || descendant == null || !descendant.IsChildOf(root))
            {
                return null;
            }

            Transform walker = descendant;
            while (walker.parent != null && walker.parent != root)
            {
                walker = walker.parent;
            }

            return walker.parent == root ? walker : null;
        }

        /// <summary>
        /// Creates a UI object with RectTransform and CanvasRenderer plus any extra non-null
        /// component types, on the parent's layer, without keeping world position.
        /// </summary>
        private static GameObject CreateUiObject(string objectName, RectTransform parent, params Type[] additionalComponents)
        {
            List<Type> componentTypes = new List<Type> { typeof(RectTransform), typeof(CanvasRenderer) };
            if (additionalComponents != null)
            {
                for (int index = 0; index < additionalComponents.Length; index++)
                {
                    if (additionalComponents[index] != null)
                    {
                        componentTypes.Add(additionalComponents[index]);
                    }
                }
            }

            GameObject uiObject = new GameObject(objectName, componentTypes.ToArray())
            {
                layer = parent.gameObject.layer
            };
            uiObject.GetComponent<RectTransform>().SetParent(parent, false);
            return uiObject;
        }

        private static void SetFullStretch(RectTransform rectTransform)
        {
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = Vector2.one;
            rectTransform.offsetMin = Vector2.zero;
            rectTransform.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Replaces the destination with the enabled flags of all non-null behaviours.
        /// </summary>
        private static void CaptureBehaviourStates<T>(IList<T> behaviours, List<BehaviourEnabledState> destination)
            where T : Behaviour
        {
            destination.Clear();
            if (behaviours == null)
            {
                return;
            }

            for (int index = 0; index < behaviours.Count; index++)
            {
                T behaviour = behaviours[index];
                if (behaviour != null)
                {
                    destination.Add(new BehaviourEnabledState(behaviour));
                }
            }
        }

        /// <summary>
        /// Only behaviours captured in the list are touched; destroyed ones are skipped.
        /// </summary>
        private static void SetBehavioursEnabled(List<BehaviourEnabledState> states, bool enabled)
        {
            for (int index = 0; index < states.Count; index++)
            {
                if (states[index].Behaviour != null)
                {
                    states[index].Behaviour.enabled = enabled;
                }
            }
        }

        private static void RestoreBehaviourStates(List<BehaviourEnabledState> states)
        {
            for (int index = 0; index < states.Count; index++)
            {
                states[index].Restore();
            }
        }

        /// <summary>
        /// Looks only in the render view states; a behaviour not captured there counts as not
        /// enabled.
        /// </summary>
        private bool WasBehaviourEnabled(Behaviour behaviour)
        {
            for (int index = 0; index < renderTextureViewStates.Count; index++)
            {
                if (renderTextureViewStates[index].Behaviour == behaviour)
                {
                    return renderTextureViewStates[index].Enabled;
                }
            }

            return false;
        }

        /// <summary>
        /// Finds the render view whose target image currently displays the camera's target texture;
        /// null when the camera has no target texture or no view matches.
        /// </summary>
        private CafeViewRenderTextureView FindCurrentCafeRenderOwner()
        {
            if (cafeCamera == null || cafeCamera.targetTexture == null)
            {
                return null;
            }

            for (int index = 0; index < cafeRenderTextureViews.Count; index++)
            {
                CafeViewRenderTextureView view = cafeRenderTextureViews[index];
                RawImage target = ResolveTargetImage(view);
                if (view != null && target != null && target.texture == cafeCamera.targetTexture)
                {
                    return view;
                }
            }

            return null;
        }

        /// <summary>
        /// Disables every enabled view that draws from cafeCamera.
        /// </summary>
        private void DisableCafeRenderTextureViewsSafely()
        {
            HashSet<CafeViewRenderTextureView> enabledViews = new HashSet<CafeViewRenderTextureView>();
            for (int index = 0; index < cafeRenderTextureViews.Count; index++)
            {
                CafeViewRenderTextureView view = cafeRenderTextureViews[index];
                if (view != null && view.enabled)
                {
                    enabledViews.Add(view);
                }
            }

            // Turn off the view that currently owns the camera's target
            // texture first, then the remaining views.
            while (enabledViews.Count > 0 && cafeCamera.targetTexture != null)
            {
                // The camera's target is re-read after each disable, so if disabling one view
                // leaves the camera on another enabled view's texture, that view is found next.
                // The loop ends when no enabled view matches or the camera has no target.
                CafeViewRenderTextureView owner = null;
                foreach (CafeViewRenderTextureView candidate in enabledViews)
                {
                    RawImage target = ResolveTargetImage(candidate);
                    if (target != null && target.texture == cafeCamera.targetTexture)
                    {
                        owner = candidate;
                        break;
                    }
                }

                if (owner == null)
                {
                    break;
                }

                owner.enabled = false;
                enabledViews.Remove(owner);
            }

            foreach (CafeViewRenderTextureView remainingView in enabledViews)
            {
                if (remainingView != null)
                {
                    remainingView.enabled = false;
                }
            }
        }

        /// <summary>
        /// Restores the captured enabled flag of every render view, with the original owner last.
        /// </summary>
        private void RestoreCafeRenderTextureViews()
        {
            for (int index = 0; index < renderTextureViewStates.Count; index++)
            {
                BehaviourEnabledState state = renderTextureViewStates[index];
                if (state.Behaviour != originalCafeRenderOwner)
                {
                    state.Restore();
                }
            }

            // Enable the original CafeView last so an all-disabled restore
            // transaction cannot leave the screen blank.
            for (int index = 0; index < renderTextureViewStates.Count; index++)
            {
                BehaviourEnabledState state = renderTextureViewStates[index];
                if (state.Behaviour == originalCafeRenderOwner)
                {
                    state.Restore();
                    break;
                }
            }
        }

        private static RawImage ResolveTargetImage(CafeViewRenderTextureView view)
        {
            if (view == null)
            {
                return null;
            }

            return view.TargetImage != null ? view.TargetImage : view.GetComponent<RawImage>();
        }

        private static void AddComponentGameObjects<T>(T[] components, HashSet<GameObject> destination)
            where T : Component
        {
            if (components == null)
            {
                return;
            }

            for (int index = 0; index < components.Length; index++)
            {
                if (components[index] != null)
                {
                    destination.Add(components[index].gameObject);
                }
            }
        }

        private static void SetGameObjectsActive(List<GameObjectActiveState> states, bool active)
        {
            for (int index = 0; index < states.Count; index++)
            {
                if (states[index].GameObject != null)
                {
                    states[index].GameObject.SetActive(active);
                }
            }
        }

        private static void RestoreGameObjectStates(List<GameObjectActiveState> states)
        {
            for (int index = states.Count - 1; index >= 0; index--)
            {
                states[index].Restore();
            }
        }

        /// <summary>
        /// Per-desk role chosen by BuildRevealPlan: empty front desks show a black screen, walkers
        /// arrive and then sit, and seated customers appear already at the desk.
        /// </summary>
        private enum OccupancyState
        {
            Empty,
            Walking,
            Seated
        }

        /// <summary>
        /// One PC position on one table in that table's active layout. Most properties read through
        /// to the slot entry or table marker on each access, so they reflect the scene objects
        /// directly. The fallback mouse sprite is copied once, at construction.
        /// </summary>
        private sealed class TrailerSlot
        {
            public TrailerSlot(
                CafeWorldPcSlotMarker tableMarker,
                CafeWorldPcSlotEntry entry,
                int positionIndex,
                bool usesBackLayout)
            {
                TableMarker = tableMarker;
                Entry = entry;
                PositionIndex = positionIndex;
                UsesBackLayout = usesBackLayout;
                FallbackMouseSprite = entry != null && entry.MouseRenderer != null ? entry.MouseRenderer.sprite : null;
            }

            public CafeWorldPcSlotMarker TableMarker { get; }
            public CafeWorldPcSlotEntry Entry { get; }
            public int PositionIndex { get; }
            public bool UsesBackLayout { get; }
            public Sprite FallbackMouseSprite { get; }

            /// <summary>
            /// Recomputed on each read from the table's runtime slot index for this position.
            /// </summary>
            public int SlotIndex { get { return TableMarker.GetRuntimeSlotIndex(PositionIndex); } }
            public GameObject SceneTemplate { get { return Entry.SceneTemplate; } }
            public SpriteRenderer ScreenRenderer { get { return Entry.ScreenRenderer; } }
            public SpriteRenderer LargeScreenRenderer { get { return Entry.LargeScreenRenderer; } }
            public SpriteRenderer MouseRenderer { get { return Entry.MouseRenderer; } }
            public GameObject[] FurnitureObjects { get { return Entry.FurnitureObjects; } }
            public GameObject[] SharedFurnitureObjects { get { return TableMarker.SharedFurnitureObjects; } }
            public Transform CustomerSeatPoint { get { return Entry.CustomerSeatPoint; } }
            public Transform CustomerStandPoint { get { return Entry.CustomerStandPoint; } }
            public Transform CustomerApproachPoint { get { return Entry.CustomerApproachPoint; } }
        }

        /// <summary>
        /// One planned background desk; Revealed flips once ProcessDeskReveals has shown it.
        /// </summary>
        private sealed class RevealEntry
        {
            public TrailerSlot Marker;
            public OccupancyState Occupancy;
            public CafeWorldPcClassVisual PcVisual;
            public float RevealProgress;
            public bool Revealed;
        }

        /// <summary>
        /// A group of renderers fading in together, timed from StartTime in unscaled seconds.
        /// </summary>
        private sealed class FadePlayback
        {
            public List<FadeColor> Colors;
            public float StartTime;
            public float Duration;
        }

        /// <summary>
        /// TargetColor is the colour at collection time; the fade only varies its alpha.
        /// </summary>
        private sealed class FadeColor
        {
            public SpriteRenderer Renderer;
            public Color TargetColor;
        }

        /// <summary>
        /// Elapsed holds time since the last frame step; FrameIndex counts steps taken.
        /// </summary>
        private sealed class ScreenPlayback
        {
            public SpriteRenderer Renderer;
            public CafeWorldPcScreenDefinition Definition;
            public float Elapsed;
            public int FrameIndex;
        }

        /// <summary>
        /// PhaseRemainingSeconds counts down the current moving or resting phase; each mouse keeps
        /// its own generator so its timing is repeatable.
        /// </summary>
        private sealed class MousePlayback
        {
            public SpriteRenderer Renderer;
            public CafeWorldMouseFrameSet Frames;
            public System.Random Random;
            public float Elapsed;
            public float PhaseRemainingSeconds;
            public int FrameIndex;
            public bool Moving;
        }

        /// <summary>
        /// Walker waiting to be seated; UseLargeScreen and PcVisual repeat the desk's reveal
        /// choices when it sits.
        /// </summary>
        private sealed class WalkingActorPlayback
        {
            public CafeWorldCustomerActorView Actor;
            public TrailerSlot Marker;
            public CafeWorldPcClassVisual PcVisual;
            public bool UseLargeScreen;
            public float RemainingSeconds;
        }

        /// <summary>
        /// Pairs a behaviour with its enabled flag at capture; Restore writes the flag back if the
        /// object still exists.
        /// </summary>
        private readonly struct BehaviourEnabledState
        {
            public BehaviourEnabledState(Behaviour behaviour)
            {
                Behaviour = behaviour;
                Enabled = behaviour != null && behaviour.enabled;
            }

            public Behaviour Behaviour { get; }
            public bool Enabled { get; }

            public void Restore()
            {
                if (Behaviour != null)
                {
                    Behaviour.enabled = Enabled;
                }
            }
        }

        /// <summary>
        /// Stores activeSelf, not activeInHierarchy, so restoring sets only the object's own flag.
        /// </summary>
        private readonly struct GameObjectActiveState
        {
            public GameObjectActiveState(GameObject gameObject)
            {
                GameObject = gameObject;
                ActiveSelf = gameObject != null && gameObject.activeSelf;
            }

            public GameObject GameObject { get; }
            public bool ActiveSelf { get; }

            public void Restore()
            {
                if (GameObject != null)
                {
                    GameObject.SetActive(ActiveSelf);
                }
            }
        }

        /// <summary>
        /// Local position, rotation and scale of one transform, written back on Restore.
        /// </summary>
        private readonly struct TransformSnapshot
        {
            private readonly Transform target;
            private readonly Vector3 localPosition;
            private readonly Quaternion localRotation;
            private readonly Vector3 localScale;

            public TransformSnapshot(Transform transform)
            {
                target = transform;
                localPosition = transform != null ? transform.localPosition : Vector3.zero;
                localRotation = transform != null ? transform.localRotation : Quaternion.identity;
                localScale = transform != null ? transform.localScale : Vector3.one;
            }

            public void Restore()
            {
                if (target == null)
                {
                    return;
                }

                target.localPosition = localPosition;
                target.localRotation = localRotation;
                target.localScale = localScale;
            }
        }

        /// <summary>
        /// Sprite, colour, enabled flag and sorting of one renderer, the fields the slot
        /// presentation code changes.
        /// </summary>
        private readonly struct SpriteRendererSnapshot
        {
            public SpriteRendererSnapshot(SpriteRenderer renderer)
            {
                Renderer = renderer;
                Sprite = renderer != null ? renderer.sprite : null;
                Color = renderer != null ? renderer.color : Color.white;
                Enabled = renderer != null && renderer.enabled;
                SortingLayerId = renderer != null ? renderer.sortingLayerID : 0;
                SortingOrder = renderer != null ? renderer.sortingOrder : 0;
            }

            public SpriteRenderer Renderer { get; }
            private Sprite Sprite { get; }
            private Color Color { get; }
            private bool Enabled { get; }
            private int SortingLayerId { get; }
            private int SortingOrder { get; }

            public void Restore()
            {
                if (Renderer == null)
                {
                    return;
                }

                Renderer.sprite = Sprite;
                Renderer.color = Color;
                Renderer.enabled = Enabled;
                Renderer.sortingLayerID = SortingLayerId;
                Renderer.sortingOrder = SortingOrder;
            }
        }

        /// <summary>
        /// Captures every object in the table's shared furniture and in each non-empty position of
        /// its active layout, descendants included. Because each descendant is recorded on its own,
        /// every SpriteRenderer in those trees gets a snapshot. Restore writes transforms, then
        /// renderers, then active flags in reverse order.
        /// </summary>
        private sealed class MarkerSnapshot
        {
            private readonly List<GameObjectActiveState> objectStates = new List<GameObjectActiveState>();
            private readonly List<TransformSnapshot> transformStates = new List<TransformSnapshot>();
            private readonly List<SpriteRendererSnapshot> rendererStates = new List<SpriteRendererSnapshot>();

            public MarkerSnapshot(CafeWorldPcSlotMarker marker)
            {
                Marker = marker;
                HashSet<GameObject> roots = new HashSet<GameObject>();
                if (marker == null)
                {
                    return;
                }

                // Snapshot the shared furniture and every slot of the active
                // layout, because the trailer may show slots that are normally
                // hidden.
                GameObject[] sharedFurnitureObjects = marker.SharedFurnitureObjects;
                if (sharedFurnitureObjects != null)
                {
                    for (int index = 0; index < sharedFurnitureObjects.Length; index++)
                    {
                        AddRoot(sharedFurnitureObjects[index], roots);
                    }
                }

                if (marker.TryGetActiveLayout(out CafeWorldPcTableLayout snapshotLayout, out _))
                {
                    for (int layoutIndex = 0; layoutIndex < 3; layoutIndex++)
                    {
                        CafeWorldPcSlotEntry entry = snapshotLayout.GetSlot(layoutIndex);
                        if (entry == null || entry.IsEmpty)
                        {
                            continue;
                        }

                        AddRoot(entry.SceneTemplate, roots);
                        if (entry.MouseRenderer != null)
                        {
                            AddRoot(entry.MouseRenderer.gameObject, roots);
                        }

                        GameObject[] furnitureObjects = entry.FurnitureObjects;
                        if (furnitureObjects != null)
                        {
                            for (int furnitureIndex = 0; furnitureIndex < furnitureObjects.Length; furnitureIndex++)
                            {
                                AddRoot(furnitureObjects[furnitureIndex], roots);
                            }
                        }
                    }
                }

                HashSet<SpriteRenderer> capturedRenderers = new HashSet<SpriteRenderer>();
                foreach (GameObject root in roots)
                {
                    objectStates.Add(new GameObjectActiveState(root));
                    transformStates.Add(new TransformSnapshot(root.transform));

                    SpriteRenderer renderer = root.GetComponent<SpriteRenderer>();
                    if (renderer != null && capturedRenderers.Add(renderer))
                    {
                        rendererStates.Add(new SpriteRendererSnapshot(renderer));
                    }
                }
            }

            public CafeWorldPcSlotMarker Marker { get; }

            public void Restore()
            {
                for (int index = 0; index < transformStates.Count; index++)
                {
                    transformStates[index].Restore();
                }

                for (int index = 0; index < rendererStates.Count; index++)
                {
                    rendererStates[index].Restore();
                }

                // Reverse order restores children before parents.
                for (int index = objectStates.Count - 1; index >= 0; index--)
                {
                    objectStates[index].Restore();
                }
            }

            /// <summary>
            /// Adds the root and all its descendants, inactive ones included; the set ignores
            /// repeats.
            /// </summary>
            private static void AddRoot(GameObject root, HashSet<GameObject> destination)
            {
                if (root == null)
                {
                    return;
                }

                Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
                for (int index = 0; index < transforms.Length; index++)
                {
                    if (transforms[index] != null)
                    {
                        destination.Add(transforms[index].gameObject);
                    }
                }
            }
        }

        /// <summary>
        /// Pose and projection of one camera. The captured target texture is only written back when
        /// requested and when one existed, so a camera that rendered to the screen keeps its
        /// current target.
        /// </summary>
        private readonly struct CameraSnapshot
        {
            public CameraSnapshot(Camera camera)
            {
                Position = camera.transform.position;
                Rotation = camera.transform.rotation;
                OrthographicSize = camera.orthographicSize;
                Aspect = camera.aspect;
                Rect = camera.rect;
                TargetTexture = camera.targetTexture;
            }

            public Vector3 Position { get; }
            public Quaternion Rotation { get; }
            public float OrthographicSize { get; }
            private float Aspect { get; }
            private Rect Rect { get; }
            private RenderTexture TargetTexture { get; }

            public void RestorePoseAndProjection(Camera camera, bool restoreTargetWhenValid)
            {
                if (camera == null)
                {
                    return;
                }

                camera.transform.position = Position;
                camera.transform.rotation = Rotation;
                camera.orthographicSize = OrthographicSize;
                camera.aspect = Aspect;
                camera.rect = Rect;
                if (restoreTargetWhenValid && TargetTexture != null)
                {
                    camera.targetTexture = TargetTexture;
                }
            }
        }


        /// <summary>
        /// Render mode, camera, sorting and rect values of the Gameplay Canvas. Restore disables
        /// the scaler while values are written, then applies its captured enabled flag and rebuilds
        /// layouts.
        /// </summary>
        private readonly struct GameplayCanvasSnapshot
        {
            public GameplayCanvasSnapshot(Canvas canvas, RectTransform rectTransform, CanvasScaler scaler)
            {
                RenderMode = canvas.renderMode;
                WorldCamera = canvas.worldCamera;
                PlaneDistance = canvas.planeDistance;
                PixelPerfect = canvas.pixelPerfect;
                OverrideSorting = canvas.overrideSorting;
                SortingLayerId = canvas.sortingLayerID;
                SortingOrder = canvas.sortingOrder;
                ScalerEnabled = scaler != null && scaler.enabled;
                AnchorMin = rectTransform.anchorMin;
                AnchorMax = rectTransform.anchorMax;
                AnchoredPosition3D = rectTransform.anchoredPosition3D;
                SizeDelta = rectTransform.sizeDelta;
                Pivot = rectTransform.pivot;
                LocalPosition = rectTransform.localPosition;
                LocalRotation = rectTransform.localRotation;
                LocalScale = rectTransform.localScale;
            }

            private RenderMode RenderMode { get; }
            private Camera WorldCamera { get; }
            /// <summary>
            /// Exposed because the UI zoom places the world-space canvas at this distance from the
            /// camera.
            /// </summary>
            public float PlaneDistance { get; }
            private bool PixelPerfect { get; }
            private bool OverrideSorting { get; }
            private int SortingLayerId { get; }
            private int SortingOrder { get; }
            private bool ScalerEnabled { get; }
            private Vector2 AnchorMin { get; }
            private Vector2 AnchorMax { get; }
            private Vector3 AnchoredPosition3D { get; }
            private Vector2 SizeDelta { get; }
            private Vector2 Pivot { get; }
            private Vector3 LocalPosition { get; }
            private Quaternion LocalRotation { get; }
            private Vector3 LocalScale { get; }

            public void Restore(Canvas canvas, RectTransform rectTransform, CanvasScaler scaler)
            {
                if (canvas == null || rectTransform == null)
                {
                    return;
                }

                if (scaler != null)
                {
                    scaler.enabled = false;
                }

                canvas.renderMode = RenderMode;
                canvas.worldCamera = WorldCamera;
                canvas.planeDistance = PlaneDistance;
                canvas.pixelPerfect = PixelPerfect;
                canvas.overrideSorting = OverrideSorting;
                canvas.sortingLayerID = SortingLayerId;
                canvas.sortingOrder = SortingOrder;
                rectTransform.anchorMin = AnchorMin;
                rectTransform.anchorMax = AnchorMax;
                rectTransform.anchoredPosition3D = AnchoredPosition3D;
                rectTransform.sizeDelta = SizeDelta;
                rectTransform.pivot = Pivot;
                rectTransform.localPosition = LocalPosition;
                rectTransform.localRotation = LocalRotation;
                rectTransform.localScale = LocalScale;
                if (scaler != null)
                {
                    scaler.enabled = ScalerEnabled;
                }

                Canvas.ForceUpdateCanvases();
            }
        }

        /// <summary>
        /// Display state of one RawImage. ApplyPresentation swaps in a texture and uvRect while
        /// keeping the captured colour and material, and forces the image on and out of raycasts.
        /// The texture is restored separately from the other fields.
        /// </summary>
        private readonly struct RawImageSnapshot
        {
            public RawImageSnapshot(RawImage image)
            {
                Texture = image != null ? image.texture : null;
                Color = image != null ? image.color : Color.white;
                UvRect = image != null ? image.uvRect : new Rect(0f, 0f, 1f, 1f);
                Material = image != null ? image.material : null;
                RaycastTarget = image != null && image.raycastTarget;
                Enabled = image != null && image.enabled;
            }

            private Texture Texture { get; }
            private Color Color { get; }
            private Rect UvRect { get; }
            private Material Material { get; }
            private bool RaycastTarget { get; }
            private bool Enabled { get; }

            public void ApplyPresentation(RawImage image, Texture texture, Rect uvRect)
            {
                if (image == null)
                {
                    return;
                }

                image.texture = texture;
                image.color = Color;
                image.uvRect = uvRect;
                image.material = Material;
                image.raycastTarget = false;
                image.enabled = true;
            }

            public void RestoreExceptTexture(RawImage image)
            {
                if (image == null)
                {
                    return;
                }

                image.color = Color;
                image.uvRect = UvRect;
                image.material = Material;
                image.raycastTarget = RaycastTarget;
                image.enabled = Enabled;
            }

            public void RestoreTexture(RawImage image)
            {
                if (image != null)
                {
                    image.texture = Texture;
                }
            }
        }
    }
}
