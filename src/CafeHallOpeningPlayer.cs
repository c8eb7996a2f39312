/*
 * Plays the live "room opening" beat for hall stages and drops newly shown tables into place. A
 * single coroutine loop waits for a plain main view and plays any owed beat before the pending
 * one. Each beat glides the camera, waits, plays a starter tick and steps the room shade alpha,
 * then hands completion back to CafeHallStageView. A second coroutine drains a queue of table slot
 * bases fed by the cafe world's TableShown event, with a sound and optional dust puff per table.
 * Disabling the component, or a running capture, completes pending work at once through the stage
 * view instead of animating it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace InternetCafeIdle
{
    // "Room opening" choreography, kept apart from CafeHallStageView so that stage state and animation stay separate.
    //
    // Beat order: the camera glides to the room view, then after the lights-start delay the tube lights flicker on
    // (starter tick, then the shade alpha steps). When the beat finishes, the stage view completes the opening and the
    // dog walks into the opened room. Owed beats from an earlier session play first. If the player pans or zooms the
    // camera, the glide ends right there and the beat continues.
    //
    // Tables shown by the cafe world after their room has opened drop into place with a sound and an optional dust puff.
    //
    // Media contract — global UI sfx queue (UiSfxService.Instance.PlayButtonClick(clip, volumeScale)).
    [AddComponentMenu("Internet Cafe Idle/Cafe Hall Opening Player")]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(CafeHallStageView))]
    public sealed class CafeHallOpeningPlayer : MonoBehaviour
    {
        [Header("Room Opening")]
        [SerializeField, Min(0f)]
        [Tooltip("Smoothing time of the camera glide to the room (SmoothDamp, unscaled). 0.3 settles in about 0.9 s. Any pan or zoom by the player takes over at once.")]
        private float lookSmoothTime = 0.3f;
        [SerializeField, Min(0f)]
        [Tooltip("Seconds from the start of the beat (glide start) until the tube lights start to flicker.")]
        private float lightsStartDelaySeconds = 0.9f;
        /// <summary>
        /// PlayLightBeat reads these steps in order. With the defaults the holds add up to 0.06 +
        /// 0.12 + 0.05 + 0.1 = 0.33 s, so the flicker ends about 1.23 s after the beat starts,
        /// given the 0.9 s delay. A null or empty array skips the steps, and the beat ends right
        /// after the starter tick.
        /// </summary>
        [SerializeField]
        [Tooltip("Tube-light flicker after the delay: each step sets the room shade alpha (x) and holds it for y seconds. The shade ends at 0 (lit) after the last step.")]
        private Vector2[] lightFlickerSteps =
        {
            new Vector2(0.35f, 0.06f),
            new Vector2(0.85f, 0.12f),
            new Vector2(0.2f, 0.05f),
            new Vector2(0.85f, 0.1f)
        };
        [SerializeField, Range(0f, 1f)]
        [Tooltip("Volume scale of the starter tick (multiplied by the UI click volume).")]
        private float lightStarterVolume = 1f;
        /// <summary>
        /// Only CompleteBeat passes this multiplier, on the live path. Openings finished at once,
        /// on disable or through FinishOpeningNow, pass 0 instead.
        /// </summary>
        [SerializeField, Min(0.01f)]
        [Tooltip("Walk speed multiplier of the dog's walk into the opened room (2 = 1.5 u/s at the default 0.75).")]
        private float dogWalkSpeedMultiplier = 2f;
        [SerializeField]
        [Tooltip("Tube-light starter tick played once when the flicker starts (UI one-shot path). Empty = silent.")]
        private AudioClip lightStarterClip;

        [Header("Table Arrival")]
        [SerializeField]
        [Tooltip("One of these is played at random when a table arrives (HardwareInstall sounds). Empty = silent.")]
        private AudioClip[] tableArrivalClips = new AudioClip[0];
        [SerializeField, Range(0f, 1f)]
        [Tooltip("Volume scale of the table-arrival sound (multiplied by the UI click volume).")]
        private float tableArrivalVolume = 1f;
        /// <summary>
        /// DropTable turns this into world units by dividing by Table Drop Pixels Per Unit. With
        /// the defaults, 2 / 28 is about 0.071 units above the rest position.
        /// </summary>
        [SerializeField, Min(0f)]
        [Tooltip("Pixels a table is drawn above its place when it arrives; it steps down to its place.")]
        private float tableDropPixels = 2f;
        [SerializeField, Min(1f)]
        [Tooltip("Pixels per world unit of the CafeWorld art (turns Table Drop Pixels into world units).")]
        private float tableDropPixelsPerUnit = 28f;
        [SerializeField, Min(0.01f)]
        [Tooltip("Seconds of the table drop.")]
        private float tableDropSeconds = 0.1f;
        /// <summary>
        /// RunTableArrivals subtracts the longer of the drop and the dust time from this spacing.
        /// With no dust frames, 0.25 - 0.1 leaves a 0.15 s extra wait. With four dust frames at
        /// 0.06 s, 0.25 - 0.24 leaves 0.01 s.
        /// </summary>
        [SerializeField, Min(0f)]
        [Tooltip("Seconds between the starts of tables that arrive in the same refresh.")]
        private float tableArrivalSpacingSeconds = 0.25f;
        [SerializeField]
        [Tooltip("Optional dust puff frames played at an arriving table. Empty = no dust.")]
        private Sprite[] tableArrivalDustFrames = new Sprite[0];
        [SerializeField, Min(0.01f)]
        [Tooltip("Seconds per dust puff frame.")]
        private float tableArrivalDustFrameSeconds = 0.06f;

        /// <summary>
        /// Slot bases waiting to drop, in the order they were shown. RunTableArrivals consumes them
        /// and StopTableArrivals clears them.
        /// </summary>
        private readonly Queue<int> tableArrivalQueue = new Queue<int>();
        /// <summary>
        /// Slot bases already handled. HandleTableShown adds a slot before its other checks, so a
        /// table rejected because the view was hidden or a capture was running stays marked. It
        /// does not drop later until ClearArrivedTables empties the set.
        /// </summary>
        private readonly HashSet<int> arrivedTableSlotBases = new HashSet<int>();
        private CafeHallStageView stageView;
        private CafeWorldView cafeWorldView;
        /// <summary>
        /// The view whose TableShown currently has HandleTableShown attached. It is kept apart from
        /// cafeWorldView so the handler is always removed from the view it was actually added to.
        /// </summary>
        private CafeWorldView subscribedCafeWorldView;
        private CafeViewCameraController cameraController;
        private TrailerCafeMomentDirector trailerDirector;
        /// <summary>
        /// Set after the first lookup in IsCaptureRunning, so a failed search is not repeated each
        /// call.
        /// </summary>
        private bool trailerDirectorSearched;
        private Coroutine openingRoutine;
        private Coroutine tableRoutine;
        /// <summary>
        /// Stage whose opening is pending, or -1 when none is pending. BeginOpening writes it, and
        /// FinishOpeningNow, CancelOpening and CompleteBeat clear it.
        /// </summary>
        private int openingStageIndex = -1;
        /// <summary>
        /// Stage whose beat RunOpening is playing right now, or -1 between beats. This can be an
        /// owed stage rather than openingStageIndex. StopOpeningRoutine uses it to decide whether a
        /// scripted glide needs stopping.
        /// </summary>
        private int playingStageIndex = -1;
        /// <summary>
        /// Table in the middle of a drop, together with its rest position. RestoreDroppingTable
        /// uses both to put it back if the drop is cut short.
        /// </summary>
        private Transform droppingTable;
        private Vector3 droppingTableRestPosition;
        /// <summary>
        /// Created on first use under the cafe world view, then reused and only toggled on and off.
        /// </summary>
        private SpriteRenderer dustRenderer;
        /// <summary>
        /// When set, its result replaces the trailer director lookup in IsCaptureRunning.
        /// </summary>
        private System.Func<bool> captureRunningOverride;

        public int OpeningStageIndex => openingStageIndex;
        public int PendingTableArrivalCount => tableArrivalQueue.Count;
        /// <summary>
        /// FinishOpeningNow reads this to decide whether a beat can still be owed for later.
        /// </summary>
        public bool CanPlayOpenings => isActiveAndEnabled && !IsCaptureRunning();

        private void Awake()
        {
            ResolveReferences();
        }

        /// <summary>
        /// OnEnable and Start both resolve and subscribe. SubscribeToCafeWorld returns early when
        /// the view is unchanged, so the repeat never attaches the handler twice.
        /// </summary>
        private void OnEnable()
        {
            ResolveReferences();
            SubscribeToCafeWorld();
        }

        private void Start()
        {
            ResolveReferences();
            SubscribeToCafeWorld();
        }

        /// <summary>
        /// Pending work is settled here rather than left waiting. Table drops stop with the moving
        /// table restored. The pending index is read before CancelOpening clears it, so the stage
        /// view can still complete that opening at speed 0 and settle its owed beats.
        /// </summary>
        private void OnDisable()
        {
            UnsubscribeFromCafeWorld();
            StopTableArrivals();
            int pendingStageIndex = openingStageIndex;
            CancelOpening();
            if (stageView != null)
            {
                if (pendingStageIndex >= 0)
                {
                    stageView.CompleteOpening(pendingStageIndex, 0f, false);
                }

                stageView.SettleOwedBeats();
            }
        }

        /// <summary>
        /// A later call replaces the pending stage. A running loop picks it up on its next pass,
        /// and a beat already playing for the old stage stops at its next IsBeatWanted check.
        /// </summary>
        public void BeginOpening(int stageIndex)
        {
            openingStageIndex = stageIndex;
            if (openingRoutine == null)
            {
                StartOpeningRoutine();
            }
        }

        // Completes the pending opening immediately. With oweBeat the stage is added to the owed list so its beat still
        // plays later, unless its beat was already playing or openings cannot play right now.
        public void FinishOpeningNow(bool oweBeat)
        {
            int pendingStageIndex = openingStageIndex;
            if (pendingStageIndex < 0)
            {
                return;
            }

            // True when the loop is playing this very stage's beat. That beat is cut here and
            // never owed again. For example, with pending 2 and playing 2, the routine stops and
            // the beat is not owed even if oweBeat is true.
            bool interruptedBeatOwed = playingStageIndex == pendingStageIndex;
            bool oweBeat2 = oweBeat && !interruptedBeatOwed && CanPlayOpenings;
            if (interruptedBeatOwed)
            {
                StopOpeningRoutine();
            }

            // Cleared before CompleteOpening, so the stage view sees no pending opening during the
            // call.
            openingStageIndex = -1;
            ResolveReferences();
            if (stageView != null)
            {
                stageView.CompleteOpening(pendingStageIndex, 0f, true, oweBeat2);
            }

            // Restarts the loop if owed beats remain, including one just owed here. Otherwise it
            // stops a loop that is only waiting.
            UpdateOpeningRoutine();
        }

        /// <summary>
        /// Does not notify the stage view. Callers that need the opening completed, such as
        /// OnDisable, read openingStageIndex first and complete it themselves.
        /// </summary>
        public void CancelOpening()
        {
            StopOpeningRoutine();
            openingStageIndex = -1;
        }

        // A plain beat view: main Cafe View showing, no start menu or window open on the taskbar, no blocked navigation
        // input. The opening routine waits while this is false.
        public bool IsMainViewShowing()
        {
            ResolveCameraController();
            if (cameraController == null || !cameraController.MainViewShowing)
            {
                return false;
            }

            // With no UI root, only the camera controller's main-view check decides.
            InternetCafeUiRoot uiRoot = InternetCafeUiRoot.Instance;
            if (uiRoot == null)
            {
                return true;
            }

            return (uiRoot.Taskbar == null || !uiRoot.Taskbar.IsStartMenuOrWindowVisible) &&
                   !uiRoot.IsNavigationInputBlocked;
        }

        private void StartOpeningRoutine()
        {
            // Edit-mode inspector toggles and scene reloads must never start gameplay choreography.
            if (!Application.isPlaying)
            {
                return;
            }

            ResolveReferences();
            // A coroutine cannot run on an inactive component, so the opening completes at once
            // and owed beats are settled instead of waiting.
            if (!isActiveAndEnabled)
            {
                int pendingStageIndex = openingStageIndex;
                openingStageIndex = -1;
                if (stageView != null)
                {
                    if (pendingStageIndex >= 0)
                    {
                        stageView.CompleteOpening(pendingStageIndex, 0f);
                    }

                    stageView.SettleOwedBeats();
                }

                return;
            }

            openingRoutine = StartCoroutine(RunOpening());
        }

        /// <summary>
        /// A beat in progress (playingStageIndex &gt;= 0) is never stopped from here, only a loop
        /// idling in its view wait.
        /// </summary>
        private void UpdateOpeningRoutine()
        {
            if (openingStageIndex >= 0 || (stageView != null && stageView.OwedBeatCount > 0))
            {
                if (openingRoutine == null)
                {
                    StartOpeningRoutine();
                }
            }
            else if (openingRoutine != null && playingStageIndex < 0)
            {
                StopOpeningRoutine();
            }
        }

        /// <summary>
        /// The scripted glide is stopped only when a beat was playing. An idle loop started no
        /// glide, so camera control is left as it is.
        /// </summary>
        private void StopOpeningRoutine()
        {
            if (openingRoutine != null)
            {
                StopCoroutine(openingRoutine);
                openingRoutine = null;
            }

            if (playingStageIndex >= 0)
            {
                playingStageIndex = -1;
                ResolveCameraController();
                if (cameraController != null)
                {
                    cameraController.StopScriptedGlide();
                }
            }
        }

        private IEnumerator RunOpening()
        {
            while (true)
            {
                // For each beat the glide STARTS at the beat start: the player sees the same choreography whether the trigger was the
                // buy moment or the next main-view show after load.
                while (!IsMainViewShowing())
                {
                    yield return null;
                }

                // During a capture, nothing animates. openingRoutine is nulled first so that
                // UpdateOpeningRoutine, called inside FinishOpeningNow, does not stop this
                // coroutine from within. The yield break that follows then ends it.
                ResolveReferences();
                if (IsCaptureRunning())
                {
                    openingRoutine = null;
                    if (stageView != null)
                    {
                        stageView.SettleOwedBeats();
                    }

                    FinishOpeningNow(oweBeat: false);
                    yield break;
                }

                // Owed beats take priority over the pending opening. For example, with stage 1
                // owed and stage 2 pending, the loop plays 1, completes it as owed, then loops and
                // plays 2.
                int owedStageIndex = stageView != null ? stageView.NextOwedBeatStageIndex : -1;
                int stageIndex = owedStageIndex >= 0 ? owedStageIndex : openingStageIndex;
                if (stageIndex < 0)
                {
                    break;
                }

                playingStageIndex = stageIndex;
                yield return PlayLightBeat(stageIndex, owedStageIndex >= 0);
                playingStageIndex = -1;
                // An owed beat is always handed back once its beat ends. A pending beat completes
                // only if it is still the pending stage, so a beat replaced by BeginOpening is not
                // completed with the wrong index.
                if (owedStageIndex >= 0)
                {
                    CompleteOwedBeat(owedStageIndex);
                }
                else if (openingStageIndex == stageIndex)
                {
                    CompleteBeat();
                }
            }

            openingRoutine = null;
        }

        /// <summary>
        /// The glide starts before the delay, and every wait uses realtime, so a zero time scale
        /// does not stall the beat. Checks after the delay and before each step let the beat end
        /// early once FinishOpeningNow, BeginOpening or the stage view has made it unwanted.
        /// </summary>
        private IEnumerator PlayLightBeat(int stageIndex, bool owed)
        {
            StartLook(stageIndex);
            if (lightsStartDelaySeconds > 0f)
            {
                yield return new WaitForSecondsRealtime(lightsStartDelaySeconds);
            }

            if (!IsBeatWanted(stageIndex, owed))
            {
                yield break;
            }

            // The view may have been covered during the delay. In that case only the tick is
            // skipped, and the shade steps still run.
            if (IsMainViewShowing())
            {
                PlayClip(lightStarterClip, lightStarterVolume);
            }

            for (int i = 0; lightFlickerSteps != null && i < lightFlickerSteps.Length; i++)
            {
                if (!IsBeatWanted(stageIndex, owed))
                {
                    yield break;
                }

                // stageView is non-null here because IsBeatWanted just returned true. A step with
                // zero or negative hold applies without waiting, so the next step overrides it in
                // the same frame.
                stageView.SetRoomShadeAlpha(stageIndex, lightFlickerSteps[i].x);
                if (lightFlickerSteps[i].y > 0f)
                {
                    yield return new WaitForSecondsRealtime(lightFlickerSteps[i].y);
                }
            }
        }

        /// <summary>
        /// An owed beat stays wanted while the stage view still lists it as owed. A live beat stays
        /// wanted while its stage is still the pending one.
        /// </summary>
        private bool IsBeatWanted(int stageIndex, bool owed)
        {
            if (stageView == null)
            {
                return false;
            }

            return owed ? stageView.IsBeatOwed(stageIndex) : openingStageIndex == stageIndex;
        }

        /// <summary>
        /// Both indices are cleared before CompleteOpening, so the component reads as idle during
        /// that call.
        /// </summary>
        private void CompleteBeat()
        {
            int pendingStageIndex = openingStageIndex;
            playingStageIndex = -1;
            openingStageIndex = -1;
            ResolveReferences();
            if (pendingStageIndex >= 0 && stageView != null)
            {
                stageView.CompleteOpening(pendingStageIndex, dogWalkSpeedMultiplier);
            }
        }

        private void CompleteOwedBeat(int stageIndex)
        {
            ResolveReferences();
            if (stageView != null)
            {
                stageView.CompleteOwedBeat(stageIndex);
            }
        }

        /// <summary>
        /// When there is no camera controller or no look for the stage, no glide happens, but the
        /// beat itself still runs.
        /// </summary>
        private void StartLook(int stageIndex)
        {
            ResolveCameraController();
            if (cameraController != null &&
                stageView != null &&
                stageView.TryGetOpeningLook(stageIndex, out Vector3 worldPoint, out float orthographicSize))
            {
                cameraController.LookAt(worldPoint, orthographicSize, lookSmoothTime);
            }
        }

        /// <summary>
        /// Lets tables that are shown again drop again.
        /// </summary>
        public void ClearArrivedTables()
        {
            arrivedTableSlotBases.Clear();
        }

        /// <summary>
        /// Accepts only first sightings of slots below the opened seat count, shown while the main
        /// view is plain and no capture runs. For example, with OpenedHallSeats 30, slot bases 0
        /// through 29 pass and 30 or higher are ignored. Only the first accepted table starts the
        /// coroutine, and later ones just queue.
        /// </summary>
        private void HandleTableShown(int slotBase)
        {
            ResolveReferences();
            if (!arrivedTableSlotBases.Add(slotBase) ||
                stageView == null || slotBase >= stageView.OpenedHallSeats ||
                !IsMainViewShowing() || IsCaptureRunning())
            {
                return;
            }

            tableArrivalQueue.Enqueue(slotBase);
            if (tableRoutine == null && Application.isPlaying && isActiveAndEnabled)
            {
                tableRoutine = StartCoroutine(RunTableArrivals());
            }
        }

        private IEnumerator RunTableArrivals()
        {
            while (tableArrivalQueue.Count > 0)
            {
                // A slot whose table is not found, or that is dequeued while the view is covered,
                // is skipped with no sound and no spacing wait.
                Transform table = FindTable(tableArrivalQueue.Dequeue());
                if (table != null && IsMainViewShowing())
                {
                    PlayClip(PickTableArrivalClip(), tableArrivalVolume);
                    yield return DropTable(table);
                    float remainingSpacingSeconds = tableArrivalSpacingSeconds -
                                                    Mathf.Max(tableDropSeconds, GetDustSeconds());
                    if (tableArrivalQueue.Count > 0 && remainingSpacingSeconds > 0f)
                    {
                        yield return new WaitForSecondsRealtime(remainingSpacingSeconds);
                    }
                }
            }

            tableRoutine = null;
        }

        /// <summary>
        /// The loop runs for the longer of the drop and the dust so the puff can finish. Elapsed
        /// time advances by unscaled delta after each frame, so the first frame is at 0.
        /// </summary>
        private IEnumerator DropTable(Transform table)
        {
            droppingTable = table;
            droppingTableRestPosition = table.position;
            float unit = 1f / Mathf.Max(1f, tableDropPixelsPerUnit);
            float totalSeconds = Mathf.Max(tableDropSeconds, GetDustSeconds());
            for (float elapsed = 0f; elapsed < totalSeconds; elapsed += Time.unscaledDeltaTime)
            {
                // Worked example with defaults: at normalized 0 the offset is ceil(2) = 2 pixels,
                // at 0.6 it is ceil(0.8) = 1, and at 1 it is 0. Each pixel is 1/28 of a world
                // unit.
                float normalized = Mathf.Clamp01(elapsed / Mathf.Max(0.01f, tableDropSeconds));
                // Round up so the table always sits on whole pixels while it drops.
                float offset = Mathf.Ceil(tableDropPixels * (1f - normalized));
                table.position = droppingTableRestPosition + new Vector3(0f, offset * unit, 0f);
                ShowDustFrame(droppingTableRestPosition, elapsed);
                yield return null;
            }

            RestoreDroppingTable();
        }

        /// <summary>
        /// Used on disable. The queue is emptied, and a table caught mid-drop goes back to its rest
        /// position.
        /// </summary>
        private void StopTableArrivals()
        {
            if (tableRoutine != null)
            {
                StopCoroutine(tableRoutine);
                tableRoutine = null;
            }

            tableArrivalQueue.Clear();
            RestoreDroppingTable();
        }

        /// <summary>
        /// Safe to call with no drop in progress. It also hides the dust renderer left visible by a
        /// cut-short drop.
        /// </summary>
        private void RestoreDroppingTable()
        {
            if (droppingTable != null)
            {
                droppingTable.position = droppingTableRestPosition;
                droppingTable = null;
            }

            if (dustRenderer != null && dustRenderer.enabled)
            {
                dustRenderer.enabled = false;
            }
        }

        /// <summary>
        /// Total puff length, for example 4 frames × 0.06 s = 0.24 s. Without frames it is 0, so
        /// the drop time alone sets the length.
        /// </summary>
        private float GetDustSeconds()
        {
            return tableArrivalDustFrames == null || tableArrivalDustFrames.Length == 0
                ? 0f
                : tableArrivalDustFrames.Length * tableArrivalDustFrameSeconds;
        }

        /// <summary>
        /// The frame index is floor(elapsed / frame seconds). At 0.13 s with 0.06 s frames this is
        /// frame 2. Once the index passes the last frame the renderer is hidden, and a null frame
        /// entry hides it for that frame.
        /// </summary>
        private void ShowDustFrame(Vector3 position, float elapsed)
        {
            if (tableArrivalDustFrames == null || tableArrivalDustFrames.Length == 0 || cafeWorldView == null)
            {
                return;
            }

            int frameIndex = Mathf.FloorToInt(elapsed / tableArrivalDustFrameSeconds);
            if (frameIndex >= tableArrivalDustFrames.Length)
            {
                if (dustRenderer != null)
                {
                    dustRenderer.enabled = false;
                }

                return;
            }

            if (dustRenderer == null)
            {
                GameObject dust = new GameObject("TableArrivalDust", typeof(SpriteRenderer));
                dust.transform.SetParent(cafeWorldView.transform, false);
                dustRenderer = dust.GetComponent<SpriteRenderer>();
            }

            dustRenderer.transform.position = position;
            dustRenderer.sprite = tableArrivalDustFrames[frameIndex];
            dustRenderer.sortingOrder = cafeWorldView.GetWorldSortingOrder(position, 2);
            dustRenderer.enabled = tableArrivalDustFrames[frameIndex] != null;
        }

        /// <summary>
        /// Searches only active children and returns the first marker whose SlotIndex equals the
        /// slot base. The search repeats for each dequeued table.
        /// </summary>
        private Transform FindTable(int slotBase)
        {
            if (cafeWorldView == null)
            {
                return null;
            }

            CafeWorldPcSlotMarker[] markers = cafeWorldView.GetComponentsInChildren<CafeWorldPcSlotMarker>(false);
            for (int i = 0; i < markers.Length; i++)
            {
                if (markers[i] != null && markers[i].SlotIndex == slotBase)
                {
                    return markers[i].transform;
                }
            }

            return null;
        }

        /// <summary>
        /// Random.Range with int arguments excludes the upper bound, so any index from 0 to Length
        /// - 1 can be picked.
        /// </summary>
        private AudioClip PickTableArrivalClip()
        {
            if (tableArrivalClips == null || tableArrivalClips.Length == 0)
            {
                return null;
            }

            return tableArrivalClips[Random.Range(0, tableArrivalClips.Length)];
        }

        // Choreography cues stay silent with no clip (tube starter tick, table arrival).
        private static void PlayClip(AudioClip clip, float volumeScale)
        {
            if (clip != null && UiSfxService.Instance != null)
            {
                UiSfxService.Instance.PlayButtonClick(clip, volumeScale);
            }
        }

        /// <summary>
        /// The trailer director is looked up once, first as a parent of the cafe world view, then
        /// anywhere in the scene. The result is cached even when null, so a director created later
        /// is not found.
        /// </summary>
        private bool IsCaptureRunning()
        {
            if (captureRunningOverride != null)
            {
                return captureRunningOverride();
            }

            if (!trailerDirectorSearched)
            {
                trailerDirectorSearched = true;
                ResolveReferences();
                trailerDirector = cafeWorldView != null
                    ? cafeWorldView.GetComponentInParent<TrailerCafeMomentDirector>()
                    : null;
                if (trailerDirector == null)
                {
                    trailerDirector = FindFirstObjectByType<TrailerCafeMomentDirector>();
                }
            }

            return trailerDirector != null && trailerDirector.IsRunning;
        }

        /// <summary>
        /// A scene-wide search for the cafe world view runs only in play mode. In edit mode only a
        /// parent view is used.
        /// </summary>
        private void ResolveReferences()
        {
            if (stageView == null)
            {
                stageView = GetComponent<CafeHallStageView>();
            }

            if (cafeWorldView == null)
            {
                cafeWorldView = GetComponentInParent<CafeWorldView>();
                if (cafeWorldView == null && Application.isPlaying)
                {
                    cafeWorldView = FindFirstObjectByType<CafeWorldView>();
                }
            }
        }

        /// <summary>
        /// Searches the scene on each call while no controller has been found, then keeps the first
        /// match.
        /// </summary>
        private void ResolveCameraController()
        {
            if (cameraController == null)
            {
                cameraController = FindFirstObjectByType<CafeViewCameraController>();
            }
        }

        /// <summary>
        /// Also returns early when both views are null, so no handler is added until a cafe world
        /// view is resolved.
        /// </summary>
        private void SubscribeToCafeWorld()
        {
            if (subscribedCafeWorldView == cafeWorldView)
            {
                return;
            }

            UnsubscribeFromCafeWorld();
            subscribedCafeWorldView = cafeWorldView;
            if (subscribedCafeWorldView != null)
            {
                subscribedCafeWorldView.TableShown += HandleTableShown;
            }
        }

        private void UnsubscribeFromCafeWorld()
        {
            if (subscribedCafeWorldView != null)
            {
                subscribedCafeWorldView.TableShown -= HandleTableShown;
                subscribedCafeWorldView = null;
            }
        }
    }

    /// <summary>
    /// Inspector data for one hall stage. The getters clamp negative seat counts and sizes to zero.
    /// </summary>
    [System.Serializable]
    public sealed class CafeHallStage
    {
        [SerializeField, Min(0)]
        [Tooltip("Hall seat capacity from which this stage is shown (15, 30, 42, 51).")]
        private int hallSeats;
        [SerializeField]
        [Tooltip("Scene objects that belong only to this stage (walls, floor, camera area). Active while this stage is current, inactive otherwise.")]
        private GameObject[] objects = new GameObject[0];
        [SerializeField]
        [Tooltip("Ordered dog route while this stage is current (same rules as the dog's own Route Points). Leave empty to keep the route set on the dog.")]
        private List<CafeWorldDogRoutePoint> dogRoute = new List<CafeWorldDogRoutePoint>();
        [SerializeField]
        [Tooltip("Room opening: point the main Cafe View glides to when this stage's room opens live. Empty = no camera glide.")]
        private Transform lookTarget;
        [SerializeField, Min(0f)]
        [Tooltip("Room opening: orthographic size of the glide. The view only zooms out to it, never in.")]
        private float lookOrthographicSize;
        [SerializeField]
        [Tooltip("Room opening: renderer that darkens this stage's room until its lights come on (a 1x1 white sprite is assigned at runtime when empty; the transform scale is the room size in world units). Keep the renderer disabled in the scene.")]
        private SpriteRenderer roomShade;
        [SerializeField]
        [Tooltip("Room opening: the dog walks to the sleep point of this stage's route nearest this point once the lights are on. Empty = the dog only switches routes.")]
        private Transform dogSleepTarget;

        public int HallSeats => Mathf.Max(0, hallSeats);
        public IReadOnlyList<GameObject> Objects => objects;
        public IReadOnlyList<CafeWorldDogRoutePoint> DogRoute => dogRoute;
        public Transform LookTarget => lookTarget;
        public float LookOrthographicSize => Mathf.Max(0f, lookOrthographicSize);
        public SpriteRenderer RoomShade => roomShade;
        public Transform DogSleepTarget => dogSleepTarget;
    }

    /// <summary>
    /// One scene object shown over an inclusive range of hall stages. Its range is checked against
    /// either the visible or the opened seat count. Worked example with First 30 and Last 42:
    /// following the opened stage with visible 51 and opened 42 gives 42, so it is active.
    /// Following the visible stage, 51 falls outside the range, so it is inactive. When First
    /// exceeds Last, IsActiveAt is never true.
    /// </summary>
    [System.Serializable]
    public sealed class CafeHallStageObject
    {
        [SerializeField, Min(0)]
        [Tooltip("Hall seats of the first stage that shows this object (15, 30, 42 or 51).")]
        private int firstHallSeats = 15;
        [SerializeField, Min(0)]
        [Tooltip("Hall seats of the last stage that shows this object (15, 30, 42 or 51). Equal to First Hall Seats for a single-stage object such as a camera area.")]
        private int lastHallSeats = 51;
        [SerializeField]
        [Tooltip("Scene object switched by the hall stage.")]
        private GameObject target;
        [SerializeField]
        [Tooltip("Off: follows the visible stage (walls, floor, decor, camera area). On: follows the opened stage, so it switches only when the room's opening finishes (the hall vending corner and the water dispenser).")]
        private bool followsOpenedStage;

        public GameObject Target => target;
        public int FirstHallSeats => Mathf.Max(0, firstHallSeats);
        public int LastHallSeats => Mathf.Max(0, lastHallSeats);
        public bool FollowsOpenedStage => followsOpenedStage;

        public bool IsActiveAt(int visibleHallSeats, int openedHallSeats)
        {
            int stageDriver = followsOpenedStage ? openedHallSeats : visibleHallSeats;
            return stageDriver >= FirstHallSeats && stageDriver <= LastHallSeats;
        }
    }
}
