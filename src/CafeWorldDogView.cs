/*
 * Animates a sprite dog that sleeps at marked points of an ordered route and walks only between
 * adjacent route points, advanced each frame by Update through a small state machine. Positions of
 * the active route are cached in world space, and a replacement route is staged as pending and
 * swapped in only once the dog stands on a point that also exists in the new route, walking up to
 * a bounded distance to reach one if needed. External callers can send the dog to the sleep point
 * nearest a position, or start a visit that joins the route, leaves it for two extra points,
 * waits, and retraces its steps. While a trailer director runs, the dog is held asleep at the
 * nearest sleep point. Sorting order is recomputed from the dog's position through the parent
 * CafeWorldView whenever it moves.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// The dog needs a SpriteRenderer on the same object; only one instance per object is allowed
    /// because all state is per component.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(SpriteRenderer))]
    public sealed class CafeWorldDogView : MonoBehaviour
    {
        /// <summary>
        /// TrailerSleeping is kept apart from Sleeping so Update can tell when a trailer has ended
        /// and restart normal sleep with a fresh duration; Visiting means the dog is on the
        /// off-route visit path.
        /// </summary>
        private enum DogState
        {
            Sleeping = 0,
            Walking = 1,
            TrailerSleeping = 2,
            Visiting = 3
        }

        /// <summary>
        /// ToJoin walks the normal route toward the join point, Out follows visitPath forward, Stay
        /// waits beside the customer, Back follows visitPath in reverse, and None means no visit.
        /// </summary>
        private enum VisitPhase
        {
            None = 0,
            ToJoin = 1,
            Out = 2,
            Stay = 3,
            Back = 4
        }

        /// <summary>
        /// Passed to CafeWorldView.GetWorldSortingOrder with the dog's position each time sorting
        /// is refreshed.
        /// </summary>
        private const int AutomaticSortingOffset = 1;
        /// <summary>
        /// Two positions within this distance (compared squared, 0.0025) count as the same point
        /// when matching the current route against a pending one.
        /// </summary>
        private const float RouteMatchDistance = 0.05f;
        /// <summary>
        /// Largest along-route walking distance searched in each direction when looking for a point
        /// shared with a pending route.
        /// </summary>
        private const float RouteRejoinMaxDistance = 6f;

        [Header("Rendering")]
        [SerializeField]
        [Tooltip("SpriteRenderer used for all CafeWorld dog animation frames. Uses the renderer on this object when empty.")]
        private SpriteRenderer dogRenderer;

        [Header("Animation Timing")]
        [SerializeField]
        [Min(0.01f)]
        [Tooltip("Duration of the first and third frame in every Doggo animation.")]
        private float firstAndThirdFrameDurationSeconds = 0.2f;
        [SerializeField]
        [Min(0.01f)]
        [Tooltip("Duration of the second and fourth frame in every Doggo animation.")]
        private float secondAndFourthFrameDurationSeconds = 0.1f;

        [Header("Animation Frames")]
        [SerializeField]
        [Tooltip("Four frames played while the dog walks toward the camera.")]
        private Sprite[] walkFrontFrames;
        [SerializeField]
        [Tooltip("Four frames played while the dog walks away from the camera.")]
        private Sprite[] walkBackFrames;
        [SerializeField]
        [Tooltip("Four frames played while the dog walks left.")]
        private Sprite[] walkLeftFrames;
        [SerializeField]
        [Tooltip("Four frames played while the dog walks right.")]
        private Sprite[] walkRightFrames;
        [SerializeField]
        [Tooltip("Four frames looped while the dog sleeps.")]
        private Sprite[] sleepFrames;

        [Header("Sleep And Roaming")]
        [SerializeField]
        [Tooltip("Random time range the dog sleeps between walks.")]
        private Vector2 sleepDurationSeconds = new Vector2(30f, 60f);
        [SerializeField]
        [Tooltip("Preferred walking-duration range used when selecting the next sleep point.")]
        private Vector2 preferredWalkDurationSeconds = new Vector2(6f, 12f);
        [SerializeField]
        [Min(0.01f)]
        [Tooltip("Dog movement speed in CafeWorld units per second.")]
        private float walkSpeed = 0.75f;
        [SerializeField]
        [Tooltip("Ordered route. The dog only moves between adjacent entries and can sleep at checked entries. A Cafe Hall Stage View may replace it at runtime with the route of the current hall stage.")]
        private List<CafeWorldDogRoutePoint> routePoints = new List<CafeWorldDogRoutePoint>();

        /// <summary>
        /// Route indices whose point allows sleeping; the pending list holds the same for a staged
        /// route until it is swapped in.
        /// </summary>
        private readonly List<int> sleepPointIndices = new List<int>();
        private readonly List<int> pendingSleepPointIndices = new List<int>();
        /// <summary>
        /// Cached world positions in the same order as the route source; the pending array is built
        /// by SetRouteOverride and adopted by SwapInPendingRoute.
        /// </summary>
        private Vector3[] routeWorldPositions;
        private Vector3[] pendingRouteWorldPositions;
        private IReadOnlyList<CafeWorldDogRoutePoint> routeOverride;
        /// <summary>
        /// Dog position captured in InitializeRuntime; route points parented under the dog are
        /// shifted back by how far the dog has since moved.
        /// </summary>
        private Vector3 authoredDogPosition;

        /// <summary>
        /// Holds the override last accepted by SetRouteOverride; null means the authored route, and
        /// a rejected route leaves this unchanged.
        /// </summary>
        public IReadOnlyList<CafeWorldDogRoutePoint> RouteOverride
        {
            get
            {
                return routeOverride;
            }
        }
        public bool IsForcedWalkActive
        {
            get
            {
                return hasForcedWalk;
            }
        }
        public bool IsVisitActive
        {
            get
            {
                return visitPhase != VisitPhase.None;
            }
        }
        /// <summary>
        /// Route index the dog last stood on, or -1 when none; nextRouteIndex is the adjacent point
        /// being walked toward and targetRouteIndex the final destination.
        /// </summary>
        private int currentRouteIndex = -1;
        private int targetRouteIndex = -1;
        private int nextRouteIndex = -1;
        /// <summary>
        /// Sentinel that no real sorting order equals, so the first ApplySortingOrder call always
        /// writes to the renderer.
        /// </summary>
        private int lastAppliedSortingOrder = int.MinValue;
        /// <summary>
        /// Starts pointing down so the front walk frames are chosen until the dog first moves.
        /// </summary>
        private Vector2 lastMoveDirection = Vector3.down;
        private Vector3 forcedWalkTarget;
        private float forcedWalkSpeedMultiplier = 1f;
        private VisitPhase visitPhase;
        private int visitJoinIndex = -1;
        /// <summary>
        /// Three points once a visit starts: the join route point, the approach point and the
        /// beside point, all at the dog's depth.
        /// </summary>
        private Vector3[] visitPath;
        private int visitPathIndex;
        private float visitStayRemaining;
        private float visitSpeedMultiplier = 1f;
        private Action visitArrived;
        private Action visitCancelled;
        private CafeWorldView cafeWorldView;
        private TrailerCafeMomentDirector trailerDirector;
        private System.Random random;
        private DogState state = DogState.Sleeping;
        /// <summary>
        /// +1 or -1 while walking along the route, 0 while stationary.
        /// </summary>
        private int routeStep = 0;
        private float stateRemainingSeconds = 0f;
        private float frameTimerSeconds = 0f;
        private int frameIndex = 0;
        private Sprite lastAppliedSprite;
        /// <summary>
        /// initialized requires a renderer and valid sleep frames; canRoam also requires a
        /// CafeWorldView and all walk frames; roamingReady also requires a usable route with at
        /// least two sleep points.
        /// </summary>
        private bool initialized;
        private bool runtimeInitialized;
        private bool canRoam;
        private bool roamingReady;
        private bool hasPendingRoute;
        /// <summary>
        /// True while the dog walks along the old route toward a point that also exists in the
        /// pending route.
        /// </summary>
        private bool rejoiningRoute;
        /// <summary>
        /// One flag for all messages, so only the first setup warning of this component is logged.
        /// </summary>
        private bool warnedInvalidSetup;
        private bool hasForcedWalk;
        /// <summary>
        /// hasForcedWalk marks an accepted request; forcedWalkStarted marks that its target has
        /// been applied to the walk, which is when its speed multiplier starts counting.
        /// </summary>
        private bool forcedWalkStarted;

        /// <summary>
        /// Multiplies the floored base speed by any active multipliers: walkSpeed 0.75 with a
        /// started forced walk at 2 gives 1.5, and a visit at 1.5 instead gives 1.125.
        /// </summary>
        private float CurrentWalkSpeed
        {
            get
            {
                return Mathf.Max(0.01f, walkSpeed)
                    * (hasForcedWalk && forcedWalkStarted ? forcedWalkSpeedMultiplier : 1f)
                    * (visitPhase != VisitPhase.None ? visitSpeedMultiplier : 1f);
            }
        }

        private IReadOnlyList<CafeWorldDogRoutePoint> ActiveRouteSource
        {
            get
            {
                return routeOverride ?? routePoints;
            }
        }

        /// <summary>
        /// Reports false with default bounds when the renderer is missing, disabled or has no
        /// sprite, or when this component is not active and enabled.
        /// </summary>
        public bool TryGetRendererBounds(out Bounds bounds)
        {
            bool available = dogRenderer != null &&
                dogRenderer.enabled &&
                dogRenderer.sprite != null &&
                isActiveAndEnabled;
            bounds = available ? dogRenderer.bounds : default(Bounds);
            return available;
        }

        private void Awake()
        {
            InitializeRuntime();
        }

        /// <summary>
        /// Order matters: trailer handling first, then the return from trailer sleep, then visit,
        /// walk, and finally the sleep countdown.
        /// </summary>
        private void Update()
        {
            if (!initialized || dogRenderer == null)
            {
                return;
            }

            // During a trailer the dog is pinned at the nearest sleep point, and unscaled time
            // keeps the sleep loop animating even if the time scale is zero.
            if (trailerDirector != null && trailerDirector.IsRunning)
            {
                ClearForcedWalk();
                if (state != DogState.TrailerSleeping)
                {
                    EnterNearestSleepState(true);
                }
                TickAnimation(sleepFrames, Time.unscaledDeltaTime);
                return;
            }

            // The trailer has ended, so the dog resumes normal sleep at the same point with a
            // newly sampled duration.
            if (state == DogState.TrailerSleeping)
            {
                EnterSleepState(currentRouteIndex, true);
            }

            float deltaTime = Mathf.Max(0f, Time.deltaTime);

            if (state == DogState.Visiting)
            {
                TickVisit(deltaTime);
                return;
            }

            // TickWalking may end in Sleeping or Visiting; sleep frames are shown for the former,
            // while a visit animates through TickVisit from the next frame.
            if (state == DogState.Walking)
            {
                TickWalking(deltaTime);
                if (state == DogState.Walking)
                {
                    TickAnimation(GetWalkFrames(lastMoveDirection), deltaTime);
                }
                else if (state != DogState.Visiting)
                {
                    TickAnimation(sleepFrames, deltaTime);
                }
                return;
            }

            TickAnimation(sleepFrames, deltaTime);

            // Without a usable route the dog sleeps forever and never counts down.
            if (!roamingReady)
            {
                return;
            }

            stateRemainingSeconds -= deltaTime;
            if (stateRemainingSeconds <= 0f)
            {
                BeginNextWalk();
            }
        }

        /// <summary>
        /// Null or an empty list reverts to the authored route; passing the same list instance
        /// again does nothing, even if its contents changed.
        /// </summary>
        public void SetRouteOverride(IReadOnlyList<CafeWorldDogRoutePoint> route)
        {
            IReadOnlyList<CafeWorldDogRoutePoint> normalized =
                route != null && route.Count > 0 ? route : null;
            if (ReferenceEquals(normalized, routeOverride))
            {
                return;
            }

            // A visit still in ToJoin refers to indices of the old route, so it is cancelled;
            // visits already off the route continue and apply the new route in FinishVisit.
            ClearForcedWalk();
            if (visitPhase == VisitPhase.ToJoin)
            {
                CancelVisit();
            }

            // Before Awake only the reference is stored; InitializeRuntime builds the cache from
            // ActiveRouteSource.
            if (!runtimeInitialized)
            {
                routeOverride = normalized;
                return;
            }

            IReadOnlyList<CafeWorldDogRoutePoint> source = normalized ?? routePoints;
            Vector3[] positions;
            List<int> builtSleepIndices = new List<int>();
            // A route with a null entry or fewer than two sleep points is rejected and the current
            // route stays active.
            if (!TryBuildRouteCache(source, builtSleepIndices, out positions))
            {
                builtSleepIndices.Clear();
                WarnInvalidSetupOnce("CafeWorldDogView received a route with missing points or fewer than two sleep points. The dog keeps its current route.");
                return;
            }

            routeOverride = normalized;
            pendingRouteWorldPositions = positions;
            pendingSleepPointIndices.Clear();
            pendingSleepPointIndices.AddRange(builtSleepIndices);
            hasPendingRoute = true;
            rejoiningRoute = false;

            // Without renderer and sleep frames Update never runs the dog, so the route can be
            // adopted at once.
            if (!initialized)
            {
                SwapInPendingRoute();
                return;
            }

            // A walking dog adopts the route when it next reaches a point (TickWalking) and a
            // visiting dog when it returns (FinishVisit).
            if (state != DogState.Walking && state != DogState.Visiting)
            {
                ApplyPendingRouteAtCurrentPoint();
            }
        }

        /// <summary>
        /// Returns true once the request is recorded, even if TryStartForcedWalk then drops it, for
        /// example when the nearest sleep point is the current one; with a pending route the start
        /// waits until TickWalking has swapped the route in.
        /// </summary>
        public bool WalkToSleepPoint(Vector3 target, float speedMultiplier)
        {
            if (!runtimeInitialized || !initialized || !canRoam || visitPhase != VisitPhase.None)
            {
                return false;
            }

            hasForcedWalk = true;
            forcedWalkStarted = false;
            forcedWalkTarget = target;
            forcedWalkSpeedMultiplier = Mathf.Max(0.01f, speedMultiplier);
            TryStartForcedWalk();
            return true;
        }

        /// <summary>
        /// Refuses unless the dog is set up, roaming, free of forced walks, visits, pending routes
        /// and trailers, and standing on or walking from a valid route index; the join point is the
        /// route point nearest the approach position in XY.
        /// </summary>
        public bool TryStartVisit(
            Vector3 approachWorld,
            Vector3 besideWorld,
            float staySeconds,
            float speedMultiplier,
            Action onArrived,
            Action onCancelled)
        {
            if (!runtimeInitialized || !initialized || !canRoam || !roamingReady ||
                visitPhase != VisitPhase.None || hasForcedWalk || hasPendingRoute ||
                state == DogState.TrailerSleeping ||
                (trailerDirector != null && trailerDirector.IsRunning) ||
                !IsValidRouteIndex(currentRouteIndex))
            {
                return false;
            }

            int joinIndex = FindNearestRouteIndex(approachWorld);
            if (joinIndex < 0)
            {
                return false;
            }

            float depth = transform.position.z;
            visitJoinIndex = joinIndex;
            visitPath = new Vector3[]
            {
                routeWorldPositions[joinIndex],
                new Vector3(approachWorld.x, approachWorld.y, depth),
                new Vector3(besideWorld.x, besideWorld.y, depth)
            };
            visitStayRemaining = Mathf.Max(0f, staySeconds);
            visitSpeedMultiplier = Mathf.Max(0.01f, speedMultiplier);
            visitArrived = onArrived;
            visitCancelled = onCancelled;
            visitPhase = VisitPhase.ToJoin;

            // Already walking: redirect to the join point, turning back to the point just left
            // when the join point is not ahead. Example: current 3, step +1, join 2 gives (2-3)*1
            // = -1, so next becomes 3 and step -1.
            if (state == DogState.Walking && IsValidRouteIndex(nextRouteIndex))
            {
                targetRouteIndex = joinIndex;
                if ((joinIndex - currentRouteIndex) * routeStep <= 0)
                {
                    nextRouteIndex = currentRouteIndex;
                    routeStep = joinIndex > currentRouteIndex ? 1 : -1;
                    UpdateMoveDirection();
                }
                return true;
            }

            // Already resting on the join point, so the route leg is skipped.
            if (joinIndex == currentRouteIndex)
            {
                transform.position = routeWorldPositions[currentRouteIndex];
                BeginVisitOut();
                return true;
            }

            targetRouteIndex = joinIndex;
            routeStep = joinIndex > currentRouteIndex ? 1 : -1;
            nextRouteIndex = currentRouteIndex + routeStep;
            state = DogState.Walking;
            frameTimerSeconds = 0f;
            frameIndex = 0;
            UpdateMoveDirection();
            return true;
        }

        /// <summary>
        /// Outside the route the dog is snapped back to its join point and set to sleep with zero
        /// time left, so it starts a walk on the next sleeping tick; a visit still in ToJoin simply
        /// becomes a normal walk to that point. The callback runs after the visit fields are
        /// cleared.
        /// </summary>
        public void CancelVisit()
        {
            if (visitPhase == VisitPhase.None)
            {
                return;
            }

            Action cancelled = visitCancelled;
            bool wasActivelyVisiting = state == DogState.Visiting;
            ClearVisit();

            if (wasActivelyVisiting && IsValidRouteIndex(visitJoinIndex))
            {
                transform.position = routeWorldPositions[visitJoinIndex];
                EnterSleepState(visitJoinIndex, false);
            }

            if (cancelled != null)
            {
                cancelled();
            }
        }

        /// <summary>
        /// visitJoinIndex is kept because CancelVisit and FinishVisit read it after clearing.
        /// </summary>
        private void ClearVisit()
        {
            visitPhase = VisitPhase.None;
            visitPath = null;
            visitArrived = null;
            visitCancelled = null;
            visitSpeedMultiplier = 1f;
        }

        /// <summary>
        /// The dog already stands on visitPath[0], so the walk starts toward index 1; route indices
        /// are cleared so no route walking logic applies during the visit.
        /// </summary>
        private void BeginVisitOut()
        {
            visitPhase = VisitPhase.Out;
            visitPathIndex = 1;
            state = DogState.Visiting;
            currentRouteIndex = visitJoinIndex;
            targetRouteIndex = -1;
            nextRouteIndex = -1;
            routeStep = 0;
            frameTimerSeconds = 0f;
            frameIndex = 0;
        }

        /// <summary>
        /// With three path points, Out visits indices 1 then 2, Stay counts down, and Back starts
        /// at length minus 2 and visits 1 then 0.
        /// </summary>
        private void TickVisit(float deltaTime)
        {
            if (visitPath == null || visitPath.Length == 0)
            {
                CancelVisit();
                return;
            }

            if (visitPhase == VisitPhase.Stay)
            {
                visitStayRemaining -= deltaTime;
                if (visitStayRemaining <= 0f)
                {
                    visitPhase = VisitPhase.Back;
                    visitPathIndex = visitPath.Length - 2;
                    frameTimerSeconds = 0f;
                    frameIndex = 0;
                }
                return;
            }

            // One frame's distance may carry the dog past several path points; the loop ends when
            // the distance is used up or the phase changes.
            float distanceToMove = CurrentWalkSpeed * deltaTime;
            while (distanceToMove > 0f &&
                   (visitPhase == VisitPhase.Out || visitPhase == VisitPhase.Back))
            {
                Vector3 point = visitPath[visitPathIndex];
                Vector3 delta = point - transform.position;
                float distance = delta.magnitude;
                if (distance > 0.0001f)
                {
                    lastMoveDirection = new Vector2(delta.x, delta.y).normalized;
                }

                if (distance > distanceToMove)
                {
                    transform.position += (delta / distance) * distanceToMove;
                    break;
                }

                transform.position = point;
                distanceToMove -= distance;

                // Distance left over on arrival beside the customer is dropped.
                if (visitPhase == VisitPhase.Out)
                {
                    if (visitPathIndex < visitPath.Length - 1)
                    {
                        visitPathIndex++;
                    }
                    else
                    {
                        ArriveBesideCustomer();
                        break;
                    }
                }
                else
                {
                    // Reaching the join point ends the visit; FinishVisit has set sorting and
                    // animation, so the method returns at once.
                    if (visitPathIndex > 0)
                    {
                        visitPathIndex--;
                    }
                    else
                    {
                        FinishVisit();
                        return;
                    }
                }
            }

            // The frame is also applied directly so a change of facing shows even when the frame
            // index did not advance.
            ApplySortingOrder();
            if (visitPhase == VisitPhase.Out || visitPhase == VisitPhase.Back)
            {
                Sprite[] frames = GetWalkFrames(lastMoveDirection);
                TickAnimation(frames, deltaTime);
                ApplyFrame(frames);
            }
        }

        /// <summary>
        /// The first front frame is shown and stays static through Stay, since TickVisit returns
        /// before animating in that phase. The callback is cleared before running so it fires once.
        /// </summary>
        private void ArriveBesideCustomer()
        {
            visitPhase = VisitPhase.Stay;
            frameIndex = 0;
            frameTimerSeconds = 0f;
            ApplyFrame(walkFrontFrames);
            ApplySortingOrder();

            Action arrived = visitArrived;
            visitArrived = null;
            if (arrived != null)
            {
                arrived();
            }
        }

        /// <summary>
        /// The dog is back on the join point as Sleeping; a pending route is applied first, and if
        /// that starts a rejoin walk nothing more is done, otherwise the dog sleeps there if
        /// allowed or picks a new sleep target.
        /// </summary>
        private void FinishVisit()
        {
            ClearVisit();
            currentRouteIndex = visitJoinIndex;
            targetRouteIndex = -1;
            nextRouteIndex = -1;
            routeStep = 0;
            state = DogState.Sleeping;
            stateRemainingSeconds = 0f;
            ApplySortingOrder();

            if (hasPendingRoute)
            {
                ApplyPendingRouteAtCurrentPoint();
                if (state == DogState.Walking)
                {
                    return;
                }
            }

            ContinueAfterRouteChange();
        }

        /// <summary>
        /// Compares only X and Y over every route point, not just sleep points; ties keep the lower
        /// index and -1 means no cache.
        /// </summary>
        private int FindNearestRouteIndex(Vector3 worldPosition)
        {
            int result = -1;
            float bestDistance = float.MaxValue;
            for (int routeIndex = 0; routeWorldPositions != null && routeIndex < routeWorldPositions.Length; routeIndex++)
            {
                Vector2 delta = new Vector2(
                    routeWorldPositions[routeIndex].x - worldPosition.x,
                    routeWorldPositions[routeIndex].y - worldPosition.y);
                if (delta.sqrMagnitude < bestDistance)
                {
                    bestDistance = delta.sqrMagnitude;
                    result = routeIndex;
                }
            }
            return result;
        }

        /// <summary>
        /// The destination is the sleep point nearest the requested position in full 3D distance;
        /// the request is dropped when roaming is not possible or the dog already rests there.
        /// </summary>
        private void TryStartForcedWalk()
        {
            if (!hasForcedWalk || forcedWalkStarted || hasPendingRoute)
            {
                return;
            }

            if (!roamingReady || state == DogState.TrailerSleeping || !IsValidRouteIndex(currentRouteIndex))
            {
                ClearForcedWalk();
                return;
            }

            int targetIndex = FindNearestSleepPointIndex(forcedWalkTarget);
            if (targetIndex < 0)
            {
                ClearForcedWalk();
                return;
            }

            // A walking dog is redirected the same way as in TryStartVisit, turning back to the
            // point just left when the target is behind.
            if (state == DogState.Walking && IsValidRouteIndex(nextRouteIndex))
            {
                forcedWalkStarted = true;
                targetRouteIndex = targetIndex;
                if ((targetIndex - currentRouteIndex) * routeStep <= 0)
                {
                    nextRouteIndex = currentRouteIndex;
                    routeStep = targetIndex > currentRouteIndex ? 1 : -1;
                    UpdateMoveDirection();
                }
                return;
            }

            if (targetIndex == currentRouteIndex)
            {
                ClearForcedWalk();
                return;
            }

            forcedWalkStarted = true;
            targetRouteIndex = targetIndex;
            routeStep = targetRouteIndex > currentRouteIndex ? 1 : -1;
            nextRouteIndex = currentRouteIndex + routeStep;
            state = DogState.Walking;
            frameTimerSeconds = 0f;
            frameIndex = 0;
            UpdateMoveDirection();
        }

        private void ClearForcedWalk()
        {
            hasForcedWalk = false;
            forcedWalkStarted = false;
            forcedWalkSpeedMultiplier = 1f;
        }

        /// <summary>
        /// authoredDogPosition must be captured before the route cache is built, since
        /// TryBuildRouteCache measures child points against it. The seed mixes the instance ID with
        /// the tick count so dogs do not move in step.
        /// </summary>
        private void InitializeRuntime()
        {
            runtimeInitialized = true;
            authoredDogPosition = transform.position;
            dogRenderer = dogRenderer != null ? dogRenderer : GetComponent<SpriteRenderer>();
            cafeWorldView = GetComponentInParent<CafeWorldView>();
            trailerDirector = GetComponentInParent<TrailerCafeMomentDirector>();
            random = new System.Random(GetInstanceID() * 397 ^ Environment.TickCount);
            initialized = dogRenderer != null && HasCompleteFrames(sleepFrames);
            bool routeReady = RebuildRouteCache();
            canRoam = initialized && cafeWorldView != null && HasCompleteWalkFrames();
            roamingReady = canRoam && routeReady;
            lastAppliedSortingOrder = int.MinValue;
            lastAppliedSprite = null;

            // An uninitialized dog stays inert because Update returns early.
            if (!initialized)
            {
                WarnInvalidSetupOnce("CafeWorldDogView requires a SpriteRenderer and four valid Sleep frames.");
                return;
            }

            if (cafeWorldView == null)
            {
                WarnInvalidSetupOnce("CafeWorldDogView must be placed under the CafeWorldView hierarchy for dynamic sorting.");
            }

            if (!roamingReady)
            {
                WarnInvalidSetupOnce("CafeWorldDogView needs a fully assigned ordered route, at least two sleep points, and four valid frames for every walking direction. The dog will remain asleep.");
            }

            // Starts asleep at a random sleep point; with no sleep points the index is -1 and the
            // dog stays where it was placed.
            EnterRandomSleepState(false);
        }

        /// <summary>
        /// Discards any staged route and writes the sleep indices straight into the active list;
        /// the positions are kept even when the route has fewer than two sleep points.
        /// </summary>
        private bool RebuildRouteCache()
        {
            hasPendingRoute = false;
            rejoiningRoute = false;
            pendingRouteWorldPositions = null;
            pendingSleepPointIndices.Clear();

            Vector3[] positions;
            bool ready = TryBuildRouteCache(
                ActiveRouteSource, sleepPointIndices, out positions);
            routeWorldPositions = positions;
            return ready;
        }

        /// <summary>
        /// Fails on an empty list or a null entry, and reports false with positions still filled
        /// when fewer than two points allow sleeping. Points under the dog move with it, so the
        /// dog's movement is subtracted: authored at (0,0), now at (2,1), a child point at (3,1) is
        /// cached as (1,0).
        /// </summary>
        private bool TryBuildRouteCache(
            IReadOnlyList<CafeWorldDogRoutePoint> points,
            List<int> sleepIndices,
            out Vector3[] positions)
        {
            sleepIndices.Clear();
            positions = null;
            if (points == null || points.Count == 0)
            {
                return false;
            }

            Vector3 authoredOffset = transform.position - authoredDogPosition;
            Vector3[] points3D = new Vector3[points.Count];
            for (int pointIndex = 0; pointIndex < points.Count; pointIndex++)
            {
                CafeWorldDogRoutePoint routePoint = points[pointIndex];
                if (routePoint == null || routePoint.Point == null)
                {
                    sleepIndices.Clear();
                    return false;
                }
                Transform point = routePoint.Point;
                points3D[pointIndex] = point.IsChildOf(transform)
                    ? point.position - authoredOffset
                    : point.position;
                if (routePoint.CanSleepHere)
                {
                    sleepIndices.Add(pointIndex);
                }
            }

            positions = points3D;
            return sleepIndices.Count >= 2;
        }

        /// <summary>
        /// Route indices are not remapped here; callers set currentRouteIndex afterwards.
        /// roamingReady is recomputed, so a valid new route can restore roaming.
        /// </summary>
        private void SwapInPendingRoute()
        {
            routeWorldPositions = pendingRouteWorldPositions;
            sleepPointIndices.Clear();
            sleepPointIndices.AddRange(pendingSleepPointIndices);
            pendingRouteWorldPositions = null;
            pendingSleepPointIndices.Clear();
            hasPendingRoute = false;
            rejoiningRoute = false;
            roamingReady = canRoam && sleepPointIndices.Count >= 2;
        }

        /// <summary>
        /// If the dog's point exists in the new route, only its index is remapped and its sleep
        /// timer keeps running. Otherwise a sleeping dog first tries to walk along the old route to
        /// a shared point, and failing that it is snapped to the nearest sleep point of the new
        /// route, keeping trailer sleep if it was in it.
        /// </summary>
        private void ApplyPendingRouteAtCurrentPoint()
        {
            Vector3 currentPosition = IsValidRouteIndex(currentRouteIndex)
                ? routeWorldPositions[currentRouteIndex]
                : transform.position;
            int pendingCurrentIndex = FindRouteIndexAt(
                pendingRouteWorldPositions, currentPosition);
            if (pendingCurrentIndex >= 0)
            {
                SwapInPendingRoute();
                currentRouteIndex = pendingCurrentIndex;
                return;
            }

            if (state == DogState.Sleeping && roamingReady && TryStartRouteRejoin())
            {
                return;
            }

            bool wasTrailerSleeping = state == DogState.TrailerSleeping;
            SwapInPendingRoute();
            EnterNearestSleepState(wasTrailerSleeping);
        }

        /// <summary>
        /// Called by TickWalking on each point reached while a route is pending; true means the
        /// walk state was rewritten and the caller should re-evaluate. While rejoining, unmatched
        /// points return false so the dog keeps heading for its rejoin target.
        /// </summary>
        private bool HandlePendingRouteAtPoint()
        {
            int pendingCurrentIndex = FindRouteIndexAt(
                pendingRouteWorldPositions, routeWorldPositions[currentRouteIndex]);
            if (pendingCurrentIndex < 0)
            {
                if (rejoiningRoute)
                {
                    return false;
                }
                if (TryStartRouteRejoin())
                {
                    return true;
                }
                SwapInPendingRoute();
                EnterNearestSleepState(false);
                return true;
            }

            // A destination is kept only when it also exists in the new route as a distinct sleep
            // point; rejoin targets are never kept, so the dog then sleeps or picks a new target.
            int pendingTargetIndex = !rejoiningRoute && IsValidRouteIndex(targetRouteIndex)
                ? FindRouteIndexAt(pendingRouteWorldPositions, routeWorldPositions[targetRouteIndex])
                : -1;
            SwapInPendingRoute();
            currentRouteIndex = pendingCurrentIndex;

            if (pendingTargetIndex >= 0 &&
                pendingTargetIndex != pendingCurrentIndex &&
                sleepPointIndices.Contains(pendingTargetIndex))
            {
                targetRouteIndex = pendingTargetIndex;
                routeStep = targetRouteIndex > currentRouteIndex ? 1 : -1;
                nextRouteIndex = currentRouteIndex + routeStep;
                UpdateMoveDirection();
                return true;
            }

            ContinueAfterRouteChange();
            return true;
        }

        /// <summary>
        /// Walks outward in both directions along the old route, adding segment lengths, and takes
        /// the first point in each direction that matches the pending route within 6 units.
        /// Example: a match 2.5 units left and 4 units right gives the left one; equal distances
        /// keep the left one.
        /// </summary>
        private bool TryStartRouteRejoin()
        {
            if (!IsValidRouteIndex(currentRouteIndex) ||
                pendingRouteWorldPositions == null)
            {
                return false;
            }

            int bestTargetIndex = -1;
            float bestDistance = float.MaxValue;
            int[] directions = { -1, 1 };
            foreach (int direction in directions)
            {
                float distance = 0f;
                int candidateIndex = currentRouteIndex + direction;
                while (candidateIndex >= 0 && candidateIndex < routeWorldPositions.Length)
                {
                    distance +=
                        Vector3.Distance(
                            routeWorldPositions[candidateIndex - direction],
                            routeWorldPositions[candidateIndex]);
                    if (distance > RouteRejoinMaxDistance)
                    {
                        break;
                    }

                    int pendingIndex = FindRouteIndexAt(
                        pendingRouteWorldPositions, routeWorldPositions[candidateIndex]);
                    if (pendingIndex >= 0)
                    {
                        if (distance < bestDistance)
                        {
                            bestDistance = distance;
                            bestTargetIndex = candidateIndex;
                        }
                        break;
                    }

                    candidateIndex += direction;
                }
            }

            if (bestTargetIndex < 0)
            {
                return false;
            }

            rejoiningRoute = true;
            targetRouteIndex = bestTargetIndex;
            routeStep = targetRouteIndex > currentRouteIndex ? 1 : -1;
            nextRouteIndex = currentRouteIndex + routeStep;
            state = DogState.Walking;
            frameTimerSeconds = 0f;
            frameIndex = 0;
            UpdateMoveDirection();
            return true;
        }

        /// <summary>
        /// Sleeps with a sampled duration on a sleep point; otherwise walks to a chosen sleep
        /// point, or snaps to the nearest one when none can be chosen.
        /// </summary>
        private void ContinueAfterRouteChange()
        {
            if (sleepPointIndices.Contains(currentRouteIndex))
            {
                EnterSleepState(currentRouteIndex, true);
                return;
            }

            int targetIndex;
            if (TryChooseTargetSleepPoint(out targetIndex))
            {
                targetRouteIndex = targetIndex;
                routeStep = targetRouteIndex > currentRouteIndex ? 1 : -1;
                nextRouteIndex = currentRouteIndex + routeStep;
                state = DogState.Walking;
                UpdateMoveDirection();
                return;
            }

            EnterNearestSleepState(false);
        }

        private bool IsValidRouteIndex(int routeIndex)
        {
            return routeWorldPositions != null &&
                routeIndex >= 0 &&
                routeIndex < routeWorldPositions.Length;
        }

        /// <summary>
        /// Returns the first position within the match distance in index order, not the closest
        /// one.
        /// </summary>
        private static int FindRouteIndexAt(Vector3[] positions, Vector3 worldPosition)
        {
            if (positions == null)
            {
                return -1;
            }

            const float routeMatchDistanceSquared =
                RouteMatchDistance * RouteMatchDistance;
            for (int index = 0; index < positions.Length; index++)
            {
                if ((positions[index] - worldPosition).sqrMagnitude <=
                    routeMatchDistanceSquared)
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Any visit is cancelled first, so its cancellation callback runs. Trailer sleep gets zero
        /// time since Update resamples when the trailer ends; with no sleep points the index
        /// becomes -1 and the position is left alone.
        /// </summary>
        private void EnterNearestSleepState(bool forTrailer)
        {
            ClearForcedWalk();
            CancelVisit();
            int nearestIndex = FindNearestSleepPointIndex(transform.position);
            if (nearestIndex >= 0)
            {
                transform.position = routeWorldPositions[nearestIndex];
            }

            currentRouteIndex = nearestIndex;
            targetRouteIndex = -1;
            nextRouteIndex = -1;
            routeStep = 0;
            state = forTrailer ? DogState.TrailerSleeping : DogState.Sleeping;
            stateRemainingSeconds = forTrailer
                ? 0f
                : NextDuration(sleepDurationSeconds);
            ResetAnimation(sleepFrames);
            ApplySortingOrder();
        }

        private void EnterRandomSleepState(bool forTrailer)
        {
            int selectedIndex = FindRandomSleepPointIndex();
            if (selectedIndex >= 0)
            {
                transform.position = routeWorldPositions[selectedIndex];
            }

            currentRouteIndex = selectedIndex;
            targetRouteIndex = -1;
            nextRouteIndex = -1;
            routeStep = 0;
            state = forTrailer ? DogState.TrailerSleeping : DogState.Sleeping;
            stateRemainingSeconds = forTrailer
                ? 0f
                : NextDuration(sleepDurationSeconds);
            ResetAnimation(sleepFrames);
            ApplySortingOrder();
        }

        /// <summary>
        /// Does not move the dog; callers position it first. With sampleDuration false the
        /// remaining time is zero, so a roaming dog starts walking on its next sleeping tick.
        /// </summary>
        private void EnterSleepState(int sleepRouteIndex, bool sampleDuration)
        {
            currentRouteIndex = sleepRouteIndex;
            targetRouteIndex = -1;
            nextRouteIndex = -1;
            routeStep = 0;
            state = DogState.Sleeping;
            stateRemainingSeconds = sampleDuration
                ? NextDuration(sleepDurationSeconds)
                : 0f;
            ResetAnimation(sleepFrames);
            ApplySortingOrder();
        }

        /// <summary>
        /// When no target can be chosen, the dog sleeps another sampled duration and tries again.
        /// </summary>
        private void BeginNextWalk()
        {
            int selectedIndex;
            if (!TryChooseTargetSleepPoint(out selectedIndex))
            {
                stateRemainingSeconds = NextDuration(sleepDurationSeconds);
                return;
            }

            targetRouteIndex = selectedIndex;
            routeStep = targetRouteIndex > currentRouteIndex ? 1 : -1;
            nextRouteIndex = currentRouteIndex + routeStep;
            state = DogState.Walking;
            frameTimerSeconds = 0f;
            frameIndex = 0;
            UpdateMoveDirection();
        }

        /// <summary>
        /// Durations use along-route distance over base speed. Sleep points inside the preferred
        /// range are picked uniformly by replacing the choice with chance 1/k for the k-th one, so
        /// three matches each win with 1/3. With none in range, the point whose duration is closest
        /// to a random desired duration wins. Example: speed 0.75 and range 6 to 12 make a point 6
        /// units away 8 seconds, in range.
        /// </summary>
        private bool TryChooseTargetSleepPoint(out int selectedIndex)
        {
            selectedIndex = -1;
            if (!roamingReady || currentRouteIndex < 0 || sleepPointIndices.Count < 2)
            {
                return false;
            }

            float minimumPreferred = GetRangeMinimum(
                preferredWalkDurationSeconds, 0.01f);
            float maximumPreferred = GetRangeMaximum(
                preferredWalkDurationSeconds, minimumPreferred);
            float desiredDuration = Mathf.Lerp(
                minimumPreferred, maximumPreferred, (float)random.NextDouble());
            float speed = Mathf.Max(0.01f, walkSpeed);

            int ambiguousCount = 0;
            float closestDurationDistance = float.MaxValue;
            int closestDurationIndex = -1;

            for (int candidateIndex = 0;
                 candidateIndex < sleepPointIndices.Count;
                 candidateIndex++)
            {
                int routeIndex = sleepPointIndices[candidateIndex];
                if (routeIndex == currentRouteIndex)
                {
                    continue;
                }

                float duration = CalculateRouteDistance(currentRouteIndex, routeIndex) / speed;
                if (duration >= minimumPreferred && duration <= maximumPreferred)
                {
                    ambiguousCount++;
                    if (random.Next(ambiguousCount) == 0)
                    {
                        selectedIndex = routeIndex;
                    }
                }

                float durationDistance = Mathf.Abs(duration - desiredDuration);
                if (durationDistance < closestDurationDistance)
                {
                    closestDurationDistance = durationDistance;
                    closestDurationIndex = routeIndex;
                }
            }

            if (ambiguousCount == 0)
            {
                selectedIndex = closestDurationIndex;
            }

            return selectedIndex >= 0;
        }

        /// <summary>
        /// A next index outside the cache stops roaming until a valid route is swapped in and snaps
        /// the dog to the nearest sleep point.
        /// </summary>
        private void TickWalking(float deltaTime)
        {
            if (!IsValidRouteIndex(nextRouteIndex))
            {
                roamingReady = false;
                EnterNearestSleepState(false);
                WarnInvalidSetupOnce("CafeWorldDogView route changed while walking. The dog returned to sleep.");
                return;
            }

            // Leftover distance after reaching a point carries on to the next one within the same
            // frame.
            float distanceToMove = CurrentWalkSpeed * deltaTime;
            while (distanceToMove > 0f && state == DogState.Walking)
            {
                Vector3 target = routeWorldPositions[nextRouteIndex];
                Vector3 delta = target - transform.position;
                float distance = delta.magnitude;
                if (distance > 0.0001f)
                {
                    lastMoveDirection = new Vector2(delta.x, delta.y).normalized;
                }

                if (distance > distanceToMove)
                {
                    transform.position += (delta / distance) * distanceToMove;
                    distanceToMove = 0f;
                    ApplySortingOrder();
                    continue;
                }

                transform.position = target;
                distanceToMove = Mathf.Max(0f, distanceToMove - distance);
                currentRouteIndex = nextRouteIndex;
                ApplySortingOrder();

                // After a route swap the route indices have changed, so a forced walk waiting on
                // the pending route can now start.
                if (hasPendingRoute && HandlePendingRouteAtPoint())
                {
                    TryStartForcedWalk();
                    continue;
                }

                // At the destination, a joining visit leaves the route; otherwise any forced walk
                // is complete and the dog sleeps a sampled duration.
                if (currentRouteIndex == targetRouteIndex)
                {
                    if (visitPhase == VisitPhase.ToJoin)
                    {
                        BeginVisitOut();
                    }
                    else
                    {
                        if (forcedWalkStarted)
                        {
                            ClearForcedWalk();
                        }
                        EnterSleepState(currentRouteIndex, true);
                    }
                    break;
                }

                nextRouteIndex = currentRouteIndex + routeStep;
                UpdateMoveDirection();
            }
        }

        /// <summary>
        /// Applies the frame for the new heading at once; when the dog already stands on the next
        /// point the previous direction is kept.
        /// </summary>
        private void UpdateMoveDirection()
        {
            if (!IsValidRouteIndex(nextRouteIndex))
            {
                return;
            }

            Vector3 delta = routeWorldPositions[nextRouteIndex] - transform.position;
            if (delta.sqrMagnitude > 0.000001f)
            {
                lastMoveDirection = new Vector2(delta.x, delta.y).normalized;
                ApplyFrame(GetWalkFrames(lastMoveDirection));
            }
        }

        /// <summary>
        /// The larger axis wins, and equal magnitudes go vertical. Example: (0.6, 0.8) is vertical
        /// with y above 0, so the back (away from camera) frames are used.
        /// </summary>
        private Sprite[] GetWalkFrames(Vector2 direction)
        {
            if (Mathf.Abs(direction.x) > Mathf.Abs(direction.y))
            {
                return direction.x < 0f ? walkLeftFrames : walkRightFrames;
            }
            return direction.y > 0f ? walkBackFrames : walkFrontFrames;
        }

        /// <summary>
        /// Several frames may pass in one tick. With durations 0.2 and 0.1, a 0.35 second tick from
        /// frame 0 moves to frame 1 (0.15 left) and then frame 2 (0.05 left). A sprite is written
        /// only on a change or when none has been applied yet.
        /// </summary>
        private void TickAnimation(Sprite[] frames, float deltaTime)
        {
            if (frames == null || frames.Length == 0)
            {
                return;
            }

            frameTimerSeconds += Mathf.Max(0f, deltaTime);
            float frameDuration = GetFrameDuration(frameIndex);
            bool changed = false;
            while (frameTimerSeconds >= frameDuration)
            {
                frameTimerSeconds -= frameDuration;
                frameIndex = (frameIndex + 1) % frames.Length;
                frameDuration = GetFrameDuration(frameIndex);
                changed = true;
            }

            if (changed || lastAppliedSprite == null)
            {
                ApplyFrame(frames);
            }
        }

        /// <summary>
        /// Even indices 0 and 2 are the first and third frames of a four-frame cycle.
        /// </summary>
        private float GetFrameDuration(int animationFrameIndex)
        {
            bool firstOrThird = (animationFrameIndex & 1) == 0;
            return Mathf.Max(0.01f, firstOrThird
                ? firstAndThirdFrameDurationSeconds
                : secondAndFourthFrameDurationSeconds);
        }

        private void ResetAnimation(Sprite[] frames)
        {
            frameTimerSeconds = 0f;
            frameIndex = 0;
            ApplyFrame(frames);
        }

        /// <summary>
        /// Skips the write when the same sprite is already shown on an enabled renderer, and
        /// enables the renderer when it writes.
        /// </summary>
        private void ApplyFrame(Sprite[] frames)
        {
            if (dogRenderer == null || frames == null || frames.Length == 0)
            {
                return;
            }

            Sprite sprite = frames[Mathf.Abs(frameIndex) % frames.Length];
            if (lastAppliedSprite == sprite && dogRenderer.enabled)
            {
                return;
            }

            dogRenderer.sprite = sprite;
            dogRenderer.enabled = true;
            lastAppliedSprite = sprite;
        }

        /// <summary>
        /// The order is cached so the renderer is touched only when the value changes; without a
        /// CafeWorldView sorting is never updated.
        /// </summary>
        private void ApplySortingOrder()
        {
            if (dogRenderer == null || cafeWorldView == null)
            {
                return;
            }

            int targetSortingOrder = cafeWorldView.GetWorldSortingOrder(
                transform.position, AutomaticSortingOffset);
            if (targetSortingOrder == lastAppliedSortingOrder)
            {
                return;
            }

            dogRenderer.sortingOrder = targetSortingOrder;
            lastAppliedSortingOrder = targetSortingOrder;
        }

        /// <summary>
        /// Uses full 3D distance; sleep indices beyond the cached positions are skipped, and -1
        /// means none.
        /// </summary>
        private int FindNearestSleepPointIndex(Vector3 worldPosition)
        {
            int result = -1;
            float bestDistance = float.MaxValue;
            for (int candidateIndex = 0;
                 candidateIndex < sleepPointIndices.Count;
                 candidateIndex++)
            {
                int routeIndex = sleepPointIndices[candidateIndex];
                if (routeWorldPositions == null ||
                    routeIndex >= routeWorldPositions.Length)
                {
                    continue;
                }

                float distance =
                    (routeWorldPositions[routeIndex] - worldPosition).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    result = routeIndex;
                }
            }
            return result;
        }

        private int FindRandomSleepPointIndex()
        {
            if (sleepPointIndices.Count == 0)
            {
                return -1;
            }
            int candidateIndex = random.Next(sleepPointIndices.Count);
            return sleepPointIndices[candidateIndex];
        }

        /// <summary>
        /// Sums segment lengths along the route rather than the straight line: points (0,0), (3,0),
        /// (3,4) give 7 from index 0 to 2. An invalid index gives infinity, so
        /// TryChooseTargetSleepPoint never picks that point.
        /// </summary>
        private float CalculateRouteDistance(int fromIndex, int toIndex)
        {
            if (!IsValidRouteIndex(fromIndex) || !IsValidRouteIndex(toIndex))
            {
                return float.PositiveInfinity;
            }

            int step = toIndex > fromIndex ? 1 : -1;
            float distance = 0f;
            int adjacentIndex = fromIndex;
            while (adjacentIndex != toIndex)
            {
                distance += Vector3.Distance(
                    routeWorldPositions[adjacentIndex],
                    routeWorldPositions[adjacentIndex + step]);
                adjacentIndex += step;
            }
            return distance;
        }

        /// <summary>
        /// The range may be reversed and is floored at 0.01: (60, 30) samples between 30 and 60,
        /// and (0, 0) always gives 0.01.
        /// </summary>
        private float NextDuration(Vector2 range)
        {
            float minimum = GetRangeMinimum(range, 0.01f);
            float maximum = GetRangeMaximum(range, minimum);
            return Mathf.Lerp(minimum, maximum, (float)random.NextDouble());
        }

        private bool HasCompleteWalkFrames()
        {
            return HasCompleteFrames(walkFrontFrames) &&
                HasCompleteFrames(walkBackFrames) &&
                HasCompleteFrames(walkLeftFrames) &&
                HasCompleteFrames(walkRightFrames);
        }

        /// <summary>
        /// Exactly four sprites are required, matching the four-frame timing of GetFrameDuration.
        /// </summary>
        private static bool HasCompleteFrames(Sprite[] frames)
        {
            if (frames == null || frames.Length != 4)
            {
                return false;
            }

            for (int frameIndex = 0; frameIndex < frames.Length; frameIndex++)
            {
                if (frames[frameIndex] == null)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Smaller component, but never below the floor: (5, -2) with floor 0.01 gives 0.01.
        /// </summary>
        private static float GetRangeMinimum(Vector2 range, float floor)
        {
            return Mathf.Max(floor, Mathf.Min(range.x, range.y));
        }

        /// <summary>
        /// Larger component, but never below the given minimum, so the range is never inverted.
        /// </summary>
        private static float GetRangeMaximum(Vector2 range, float minimum)
        {
            return Mathf.Max(minimum, Mathf.Max(range.x, range.y));
        }

        private void WarnInvalidSetupOnce(string message)
        {
            if (warnedInvalidSetup)
            {
                return;
            }
            warnedInvalidSetup = true;
            Debug.LogWarning(message, this);
        }
    }
}
