/*
 * Drives one pooled customer sprite in the cafe world. It moves the transform along a polyline of
 * local points over a set duration, plays walk or sit sprite frames from the character definition,
 * and keeps the renderer's sorting order in step with position. A caller chooses the mode:
 * PlayPath for timed walking that Update advances itself, SetSeated for a fixed seat pose, or
 * PlayTrip for an out, wait and back excursion whose clock the caller drives through
 * SetTripElapsed. Initialize must run first, because it sets the definition that Update needs and
 * fetches or adds the SpriteRenderer. DeactivateForPool resets the state and hides the object for
 * reuse.
 */
using System.Collections.Generic;
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed class CafeWorldCustomerActorView : MonoBehaviour
    {
        SpriteRenderer spriteRenderer;
        CustomerCharacterDefinition definition;
        Vector3[] localPath;
        float pathDurationSeconds;
        float pathElapsedSeconds;
        float frameTimerSeconds;
        int frameIndex;
        Sprite[] seatedFrames;
        bool seatedUsesFrontFacing;
        int worldSortingBaseOrder = 10000;
        float worldSortingUnitsPerY = 128f;
        int walkingSortingOffset = 48;
        /// <summary>
        /// Sentinel value so that the first ApplySortingOrder call after a reset writes to the
        /// renderer instead of being skipped as unchanged.
        /// </summary>
        int lastAppliedSortingOrder = int.MinValue;
        int seatedSortingOrder;
        Vector3[] tripOutPath;
        Vector3[] tripBackPath;
        float tripOutSeconds;
        float tripWaitSeconds;
        float tripBackSeconds;
        float tripElapsedSeconds;
        /// <summary>
        /// Set by SetTripElapsed only when the trip clock moved forward. Update animates walk
        /// frames only while it is set and then clears it, so a paused or rewound clock leaves the
        /// walk cycle frozen.
        /// </summary>
        bool tripAdvancedThisFrame;
        bool tripStartsAtSeat;
        int tripSeatSortingOrder;
        /// <summary>
        /// Written by EvaluatePath from the current segment and used to pick the directional walk
        /// frames.
        /// </summary>
        Vector2 lastMoveDirection = Vector2.down;
        /// <summary>
        /// Index of the end point of the segment being walked (1 to Length-1). It is the last index
        /// when the path has one point or zero duration, and 0 when there is no path.
        /// </summary>
        int pathSegmentIndex;
        public const float DefaultWalkFrameReferenceSpeed = 3.6f;
        /// <summary>
        /// Path and duration for which walkFrameTimeScale was last computed. A duration of -1
        /// forces the next UpdatePathPosition to recompute it.
        /// </summary>
        Vector3[] walkSpeedPath;
        float walkSpeedPathDurationSeconds = -1f;
        float walkFrameTimeScale = 1f;
        float walkFrameReferenceSpeed = DefaultWalkFrameReferenceSpeed;
        float feetOffsetUnits;
        bool hasSeatSideSteps;
        Vector2 seatSideSeat;
        Vector2 seatSideStand;
        Vector2 seatSideApproach;
        int seatSideSortingOrder;

        public int CustomerId { get; private set; }

        public int SlotIndex { get; private set; }

        public CafeWorldCustomerActorPhase Phase { get; private set; }

        public CafeWorldCustomerRoute TripRoute { get; private set; }

        /// <summary>
        /// True once the trip clock reaches the combined length of the out, wait and back legs.
        /// </summary>
        public bool IsTripFinished => Phase == CafeWorldCustomerActorPhase.Trip
            && tripElapsedSeconds >= tripOutSeconds + tripWaitSeconds + tripBackSeconds;

        /// <summary>
        /// For a trip that starts at the seat, true on the first segment of the out path or the
        /// last segment of the back path, meaning while leaving or rejoining the seat.
        /// ApplyMovingSortingOrder then keeps the seat's sorting order.
        /// </summary>
        public bool IsOnTripSeatSegment => Phase == CafeWorldCustomerActorPhase.Trip
            && tripStartsAtSeat
            && localPath != null
            && localPath.Length > 1
            && pathSegmentIndex == (localPath == tripOutPath ? 1 : localPath.Length - 1);

        /// <summary>
        /// On the out path this is true from its final segment onward, and on the back path while
        /// still on its first segment. Example: a 4-point out path gives true once pathSegmentIndex
        /// reaches 3.
        /// </summary>
        public bool IsAtTripTarget => Phase == CafeWorldCustomerActorPhase.Trip
            && localPath != null
            && (localPath == tripOutPath ? pathSegmentIndex >= localPath.Length - 1 : pathSegmentIndex <= 1);

        public void Initialize(
            int customerId,
            int slotIndex,
            CustomerCharacterDefinition characterDefinition)
        {
            CustomerId = customerId;
            SlotIndex = slotIndex;
            definition = characterDefinition;
            Phase = CafeWorldCustomerActorPhase.Arriving;
            localPath = null;
            pathDurationSeconds = 0f;
            pathElapsedSeconds = 0f;
            frameTimerSeconds = 0f;
            frameIndex = 0;
            seatedFrames = null;
            seatedUsesFrontFacing = false;
            lastAppliedSortingOrder = int.MinValue;
            // Distance from the sprite pivot down to the feet, scaled later by lossyScale so that
            // depth sorting measures from the feet.
            feetOffsetUnits = definition != null ? definition.GetFeetOffsetUnits() : 0f;
            hasSeatSideSteps = false;
            ClearTrip();

            // Reuses a renderer already on the object and adds one only when none is present.
            spriteRenderer = GetComponent<SpriteRenderer>();
            if (spriteRenderer == null)
                spriteRenderer = gameObject.AddComponent<SpriteRenderer>();

            ApplyMovingSortingOrder();
            transform.localScale = Vector3.one * (definition != null ? definition.ActorScale : 1f);
            ApplySprite(definition != null ? definition.GetFallbackSprite() : null);
        }

        public void DeactivateForPool()
        {
            CustomerId = -1;
            SlotIndex = -1;
            Phase = CafeWorldCustomerActorPhase.Arriving;
            definition = null;
            localPath = null;
            pathDurationSeconds = 0f;
            pathElapsedSeconds = 0f;
            frameTimerSeconds = 0f;
            frameIndex = 0;
            seatedFrames = null;
            seatedUsesFrontFacing = false;
            seatedSortingOrder = 0;
            lastAppliedSortingOrder = int.MinValue;
            lastMoveDirection = Vector2.down;
            feetOffsetUnits = 0f;
            hasSeatSideSteps = false;
            ClearTrip();

            // This can run on an object that was never initialized, so the renderer is looked up
            // here before it is cleared and hidden.
            if (spriteRenderer == null)
                spriteRenderer = GetComponent<SpriteRenderer>();

            if (spriteRenderer != null)
            {
                spriteRenderer.sprite = null;
                spriteRenderer.enabled = false;
            }

            gameObject.SetActive(false);
        }

        public void ConfigureSorting(int sortingBaseOrder, float sortingUnitsPerY, int walkingOffset)
        {
            worldSortingBaseOrder = sortingBaseOrder;
            // Clamped to at least 1 so the y-based order always spreads positions over at least
            // one order per unit.
            worldSortingUnitsPerY = Mathf.Max(1f, sortingUnitsPerY);
            walkingSortingOffset = walkingOffset;
            ApplyCurrentSortingOrder();
        }

        public void SetSeatSideSteps(
            bool enabled,
            Vector3 seatLocalPosition,
            Vector3 standLocalPosition,
            Vector3 approachLocalPosition,
            int seatedSortingOrder)
        {
            hasSeatSideSteps = enabled;
            seatSideSeat = seatLocalPosition;
            seatSideStand = standLocalPosition;
            seatSideApproach = approachLocalPosition;
            seatSideSortingOrder = seatedSortingOrder;
            ApplyCurrentSortingOrder();
        }

        public bool IsOnSeatSideStep
        {
            get
            {
                // Not on a step without configured side steps, while seated, or when the segment
                // index does not address a real segment of the current path.
                if (!hasSeatSideSteps
                    || Phase == CafeWorldCustomerActorPhase.Seated
                    || localPath == null
                    || pathSegmentIndex < 1
                    || pathSegmentIndex >= localPath.Length)
                    return false;

                // Both ends of the current segment must lie within 0.01 of the seat-to-stand or
                // stand-to-approach line. Only then is the actor on the short step beside the seat
                // and given seatSideSortingOrder.
                return IsOnSeatSideLine(localPath[pathSegmentIndex - 1])
                       && IsOnSeatSideLine(localPath[pathSegmentIndex]);
            }
        }

        bool IsOnSeatSideLine(Vector3 point)
        {
            // Only x and y are compared, so any z offset in the path points is ignored.
            var local = new Vector2(point.x, point.y);
            return DistanceToSegment(local, seatSideSeat, seatSideStand) <= 0.01f
                   || DistanceToSegment(local, seatSideStand, seatSideApproach) <= 0.01f;
        }

        static float DistanceToSegment(Vector2 point, Vector2 from, Vector2 to)
        {
            var delta = to - from;
            var lengthSquared = delta.sqrMagnitude;
            // Projects the point onto the segment and clamps the result to its ends. A zero-length
            // segment measures from its start. Example: from (0,0) to (2,0) with point (1,1) gives
            // time 0.5, nearest point (1,0) and distance 1.
            var time = lengthSquared > 0.000001f
                ? Mathf.Clamp01(Vector2.Dot(point - from, delta) / lengthSquared)
                : 0f;

            return Vector2.Distance(point, from + delta * time);
        }

        public void PlayPath(
            int slotIndex,
            Vector3[] path,
            float durationSeconds,
            float normalizedProgress,
            CafeWorldCustomerActorPhase phase)
        {
            SlotIndex = slotIndex;
            Phase = phase;
            ClearTrip();
            localPath = path;
            // A negative duration becomes 0, which makes UpdatePathPosition snap to the final
            // point. Progress is clamped to 0..1; for example, 4 s with progress 0.25 starts 1 s
            // along the path.
            pathDurationSeconds = durationSeconds < 0f ? 0f : durationSeconds;
            pathElapsedSeconds = pathDurationSeconds * Mathf.Clamp01(normalizedProgress);
            frameTimerSeconds = 0f;
            frameIndex = 0;
            // The position is evaluated before the frame is chosen so that lastMoveDirection
            // reflects the segment the actor starts on.
            UpdatePathPosition();
            ApplyFrame(definition != null ? definition.GetWalkFrames(lastMoveDirection) : null);
        }

        public void SetSeated(
            int slotIndex,
            Vector3 localPosition,
            int sortingOrder)
        {
            // Defaults to the sit frames that are not front facing.
            SetSeated(slotIndex, localPosition, sortingOrder, false);
        }

        public void SetSeated(
            int slotIndex,
            Vector3 localPosition,
            int sortingOrder,
            bool useFrontFacing)
        {
            SlotIndex = slotIndex;
            Phase = CafeWorldCustomerActorPhase.Seated;
            ClearTrip();
            localPath = null;
            pathDurationSeconds = 0f;
            pathElapsedSeconds = 0f;
            frameTimerSeconds = 0f;
            frameIndex = 0;
            seatedUsesFrontFacing = useFrontFacing;
            // Kept in a field because Update animates these frames at time scale 1 for as long as
            // the actor stays seated.
            seatedFrames = definition != null ? definition.GetSitFrames(seatedUsesFrontFacing) : null;
            seatedSortingOrder = sortingOrder;
            transform.localPosition = localPosition;
            ApplySeatedSortingOrder();
            ApplyFrame(seatedFrames);
        }

        public void PlayTrip(
            int slotIndex,
            Vector3[] outPath,
            Vector3[] backPath,
            float outSeconds,
            float waitSeconds,
            float backSeconds,
            float elapsedSeconds,
            bool startsAtSeat,
            int seatSortingOrder,
            CafeWorldCustomerRoute route)
        {
            SlotIndex = slotIndex;
            Phase = CafeWorldCustomerActorPhase.Trip;
            TripRoute = route;
            tripOutPath = outPath;
            tripBackPath = backPath;
            // All trip times are clamped to be non-negative so that the leg boundaries in
            // UpdateTripPose stay in order.
            tripOutSeconds = Mathf.Max(0f, outSeconds);
            tripWaitSeconds = Mathf.Max(0f, waitSeconds);
            tripBackSeconds = Mathf.Max(0f, backSeconds);
            tripElapsedSeconds = Mathf.Max(0f, elapsedSeconds);
            tripStartsAtSeat = startsAtSeat;
            tripSeatSortingOrder = seatSortingOrder;
            tripAdvancedThisFrame = false;
            frameTimerSeconds = 0f;
            frameIndex = 0;
            // Places the actor for the given elapsed time and returns the walk frames for the
            // direction it ends up facing.
            var frames = UpdateTripPose();
            ApplyFrame(frames);
        }

        public void SetTripElapsed(float elapsedSeconds)
        {
            if (Phase != CafeWorldCustomerActorPhase.Trip)
                return;

            var next = Mathf.Max(0f, elapsedSeconds);
            // Only forward movement counts. Passing the same or an earlier time repositions the
            // actor but leaves the walk frames still on the next Update.
            tripAdvancedThisFrame = next > tripElapsedSeconds;
            tripElapsedSeconds = next;
            UpdateTripPose();
        }

        /// <summary>
        /// Fills points with a route from the current position back to where the trip began. It
        /// returns false, with the list left empty, when no trip with an out path is active.
        /// </summary>
        public bool CopyTripPathBackToStart(List<Vector3> points)
        {
            if (points == null)
                return false;

            points.Clear();
            if (Phase != CafeWorldCustomerActorPhase.Trip
                || tripOutPath == null
                || tripOutPath.Length == 0)
            {
                return false;
            }

            points.Add(transform.localPosition);
            // On the back leg the back path already ends at the start, so the remaining points
            // from the end of the current segment are enough.
            if (localPath == tripBackPath
                && tripBackPath != null
                && tripElapsedSeconds >= tripOutSeconds + tripWaitSeconds)
            {
                for (var i = Mathf.Clamp(pathSegmentIndex, 0, tripBackPath.Length - 1);
                    i < tripBackPath.Length;
                    i++)
                {
                    AppendDistinctPoint(points, tripBackPath[i]);
                }
                return true;
            }

            // Otherwise the out path is walked in reverse. While waiting, the reversal starts from
            // its last point. While still going out, it starts from the current segment's start
            // point. Example: a 5-point out path on segment 3 appends points 2, 1 and 0 after the
            // current position.
            var outIndex = tripElapsedSeconds >= tripOutSeconds
                ? tripOutPath.Length - 1
                : Mathf.Clamp(pathSegmentIndex - 1, 0, tripOutPath.Length - 1);

            for (var i = outIndex; i >= 0; i--)
                AppendDistinctPoint(points, tripOutPath[i]);

            return true;
        }

        public void SetWalkFrameReferenceSpeed(float unitsPerSecond)
        {
            // The speed is floored at 0.1. A real change clears the cached path so the next
            // UpdatePathPosition recomputes the frame time scale.
            var next = Mathf.Max(0.1f, unitsPerSecond);
            if (Mathf.Approximately(next, walkFrameReferenceSpeed))
                return;

            walkFrameReferenceSpeed = next;
            walkSpeedPath = null;
            walkSpeedPathDurationSeconds = -1f;
        }

        /// <summary>
        /// Returns reference speed over actual speed, clamped to 0.5..1. Faster walking shortens
        /// frames to as little as half length, and slower walking never lengthens them. Example:
        /// reference 3.6 at 7.2 gives 0.5, and at 1.8 gives 2, clamped to 1. A zero, negative or
        /// NaN speed fails the test and returns 1.
        /// </summary>
        public static float GetWalkFrameTimeScale(float unitsPerSecond, float referenceUnitsPerSecond)
        {
            if (!(unitsPerSecond > 0.0001f))
                return 1f;

            return Mathf.Clamp(referenceUnitsPerSecond / unitsPerSecond, 0.5f, 1f);
        }

        static void AppendDistinctPoint(List<Vector3> points, Vector3 point)
        {
            // Skips a point within 0.01 units (squared 0.0001) of the last one added, so that
            // repeated corners do not create zero-length segments.
            if (points.Count == 0 || (points[points.Count - 1] - point).sqrMagnitude > 0.0001f)
                points.Add(point);
        }

        void Update()
        {
            // A pooled or uninitialized actor has no definition, so nothing moves or animates.
            if (definition == null)
                return;

            if (Phase == CafeWorldCustomerActorPhase.Seated)
            {
                AnimateFrames(seatedFrames, 1f);
                return;
            }

            if (Phase == CafeWorldCustomerActorPhase.Trip)
            {
                var tripFrames = definition.GetWalkFrames(lastMoveDirection);
                // While waiting at the target or after the trip ends, the first walk frame is
                // shown for the current direction, which faces up during the wait.
                if (IsWaitingAtTripTarget() || IsTripFinished)
                {
                    frameTimerSeconds = 0f;
                    frameIndex = 0;
                    ApplyFrame(tripFrames);
                }
                else if (tripAdvancedThisFrame)
                {
                    AnimateFrames(tripFrames, walkFrameTimeScale);
                }
                // Cleared on every frame so that the walk cycle advances only after a fresh
                // forward SetTripElapsed.
                tripAdvancedThisFrame = false;
                return;
            }

            // Outside trips and seating the actor runs its own clock. Elapsed time keeps growing,
            // but UpdatePathPosition clamps progress to 1, so the actor stays at the end of the
            // path.
            pathElapsedSeconds += Time.deltaTime;
            UpdatePathPosition();
            AnimateFrames(definition.GetWalkFrames(lastMoveDirection), walkFrameTimeScale);
        }

        Sprite[] UpdateTripPose()
        {
            // Splits the trip clock into out, wait and back windows. Example: out 2, wait 3 and
            // back 2 give elapsed 4 as waiting at the end of the out path, and elapsed 6 as 1 s
            // into the back leg.
            var waitEnd = tripOutSeconds + tripWaitSeconds;
            if (tripElapsedSeconds < tripOutSeconds)
            {
                SetTripLeg(tripOutPath, tripOutSeconds, tripElapsedSeconds);
            }
            else if (tripElapsedSeconds < waitEnd)
            {
                SetTripLeg(tripOutPath, tripOutSeconds, tripOutSeconds);
                // Set after SetTripLeg because EvaluatePath overwrites the direction.
                lastMoveDirection = Vector2.up;
            }
            else
            {
                // Capped at the back duration so that extra elapsed time leaves the actor at the
                // end of the back path.
                var backElapsed = Mathf.Min(tripElapsedSeconds - waitEnd, tripBackSeconds);
                SetTripLeg(tripBackPath, tripBackSeconds, backElapsed);
            }

            return definition != null ? definition.GetWalkFrames(lastMoveDirection) : null;
        }

        bool IsWaitingAtTripTarget()
        {
            var waitEnd = tripOutSeconds + tripWaitSeconds;
            return tripElapsedSeconds >= tripOutSeconds && tripElapsedSeconds < waitEnd;
        }

        void SetTripLeg(Vector3[] path, float durationSeconds, float elapsedSeconds)
        {
            localPath = path;
            pathDurationSeconds = durationSeconds;
            pathElapsedSeconds = elapsedSeconds;
            UpdatePathPosition();
        }

        void ClearTrip()
        {
            tripOutPath = null;
            tripBackPath = null;
            tripOutSeconds = 0f;
            tripWaitSeconds = 0f;
            tripBackSeconds = 0f;
            tripElapsedSeconds = 0f;
            tripAdvancedThisFrame = false;
            tripStartsAtSeat = false;
            tripSeatSortingOrder = 0;
            TripRoute = null;
        }

        void UpdatePathPosition()
        {
            // The time scale is refreshed first so that it matches the path and duration about to
            // be evaluated.
            UpdateWalkFrameTimeScale();

            if (localPath == null || localPath.Length == 0)
            {
                pathSegmentIndex = 0;
                ApplyMovingSortingOrder();
                return;
            }

            // A single point or zero duration has no motion to interpolate, so the actor snaps to
            // the final point.
            if (localPath.Length == 1 || pathDurationSeconds <= 0f)
            {
                pathSegmentIndex = localPath.Length - 1;
                transform.localPosition = localPath[localPath.Length - 1];
                ApplyMovingSortingOrder();
                return;
            }

            var normalized = Mathf.Clamp01(pathElapsedSeconds / pathDurationSeconds);
            transform.localPosition = EvaluatePath(localPath, normalized, ref lastMoveDirection, out pathSegmentIndex);
            ApplyMovingSortingOrder();
        }

        void UpdateWalkFrameTimeScale()
        {
            // Recomputing only when the path reference or duration changes avoids measuring the
            // whole path again on every frame.
            if (localPath == walkSpeedPath
                && Mathf.Approximately(pathDurationSeconds, walkSpeedPathDurationSeconds))
            {
                return;
            }

            walkSpeedPath = localPath;
            walkSpeedPathDurationSeconds = pathDurationSeconds;
            // Speed is path length divided by duration. With zero duration, frames play at their
            // normal length.
            walkFrameTimeScale = pathDurationSeconds > 0f
                ? GetWalkFrameTimeScale(GetPathLength(localPath) / pathDurationSeconds, walkFrameReferenceSpeed)
                : 1f;
        }

        public static float GetPathLength(IReadOnlyList<Vector3> path)
        {
            var length = 0f;
            for (var i = 1; path != null && i < path.Count; i++)
                length += Vector3.Distance(path[i - 1], path[i]);

            return length;
        }

        void AnimateFrames(Sprite[] frames, float frameTimeScale)
        {
            if (frames == null || frames.Length == 0)
            {
                ApplySprite(definition.GetFallbackSprite());
                return;
            }

            frameTimerSeconds += Time.deltaTime;
            // Each frame lasts the time scale divided by FramesPerSecond; for example, 8 fps at
            // scale 0.5 gives 0.0625 s per frame. The loop catches up several frames after a long
            // frame delta.
            var frameDuration = frameTimeScale / definition.FramesPerSecond;
            while (frameTimerSeconds >= frameDuration)
            {
                frameTimerSeconds -= frameDuration;
                // The index is not wrapped here. ApplyFrame wraps it against whichever frame set
                // is shown.
                frameIndex = frameIndex + 1;
            }

            ApplyFrame(frames);
        }

        void ApplyFrame(Sprite[] frames)
        {
            if (frames == null || frames.Length == 0)
            {
                ApplySprite(definition != null ? definition.GetFallbackSprite() : null);
                return;
            }

            // Wrapping at display time lets direction changes swap frame sets of different lengths
            // without resetting the index. Example: index 7 with 4 frames shows frame 3.
            var wrappedIndex = Mathf.Abs(frameIndex) % frames.Length;
            ApplySprite(frames[wrappedIndex]);
        }

        void ApplySprite(Sprite sprite)
        {
            if (spriteRenderer == null)
                return;

            spriteRenderer.sprite = sprite;
            // A missing sprite hides the renderer instead of leaving the previous image visible.
            spriteRenderer.enabled = sprite != null;
        }

        void ApplyCurrentSortingOrder()
        {
            if (Phase == CafeWorldCustomerActorPhase.Seated)
            {
                ApplySeatedSortingOrder();
                return;
            }

            ApplyMovingSortingOrder();
        }

        void ApplyMovingSortingOrder()
        {
            if (spriteRenderer == null)
                return;

            // Priority is the seat segment of a trip first, then a seat-side step, and then the
            // ordinary order from depth.
            if (IsOnTripSeatSegment)
            {
                ApplySortingOrder(tripSeatSortingOrder);
                return;
            }

            if (IsOnSeatSideStep)
            {
                ApplySortingOrder(seatSideSortingOrder);
                return;
            }

            // Lower feet on screen give a larger order, so the actor draws in front. Example: base
            // 10000, 128 units per y, offset 48 and feet y of -2 give 10000 + 256 + 48 = 10304.
            var feetY = transform.position.y - feetOffsetUnits * transform.lossyScale.y;
            var yOrder = Mathf.RoundToInt(-feetY * Mathf.Max(1f, worldSortingUnitsPerY));
            var sortingOrder = worldSortingBaseOrder + yOrder + walkingSortingOffset;
            ApplySortingOrder(sortingOrder);
        }

        void ApplySeatedSortingOrder()
        {
            if (spriteRenderer != null)
                ApplySortingOrder(seatedSortingOrder);
        }

        void ApplySortingOrder(int sortingOrder)
        {
            // Skips the renderer write when the order has not changed.
            if (spriteRenderer == null || lastAppliedSortingOrder == sortingOrder)
                return;

            spriteRenderer.sortingOrder = sortingOrder;
            lastAppliedSortingOrder = sortingOrder;
        }

        static Vector3 EvaluatePath(
            Vector3[] path,
            float path01,
            ref Vector2 direction,
            out int segmentIndex)
        {
            // Positions by distance along the polyline rather than by point count, so speed stays
            // even across segments of different lengths.
            segmentIndex = path.Length - 1;
            var total = 0f;
            for (var i = 1; i < path.Length; i++)
                total += Vector3.Distance(path[i - 1], path[i]);

            // A path of near-zero total length returns its last point with the actor facing down.
            if (total <= 0.0001f)
            {
                direction = Vector2.down;
                return path[path.Length - 1];
            }

            var distance = total * Mathf.Clamp01(path01);
            var traveled = 0f;
            for (var i = 1; i < path.Length; i++)
            {
                var from = path[i - 1];
                var to = path[i];
                var segmentLength = Vector3.Distance(from, to);
                // Zero-length segments are skipped so they never set the direction or divide by
                // zero.
                if (segmentLength <= 0.0001f)
                    continue;

                // Example: for points (0,0), (3,0), (3,4), the total is 7 and progress 0.5 gives
                // distance 3.5. The first segment ends at 3, so segment 2 is chosen with t =
                // 0.5/4, giving (3,0.5) and facing up.
                if (traveled + segmentLength >= distance)
                {
                    segmentIndex = i;
                    var localMove = to - from;
                    direction = new Vector2(localMove.x, localMove.y).normalized;
                    return Vector3.Lerp(from, to, (distance - traveled) / segmentLength);
                }

                traveled += segmentLength;
            }

            // Reached only if rounding leaves the distance beyond every segment. The last two
            // points still give a facing direction.
            var lastMove = path[path.Length - 1] - path[path.Length - 2];
            direction = new Vector2(lastMove.x, lastMove.y).normalized;
            return path[path.Length - 1];
        }
    }
}
