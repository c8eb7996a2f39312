using UnityEngine;

namespace InternetCafeIdle
{
    // ---- Camera ----
    //
    // Screen X is the world X. There is no orbit. The camera moves sideways
    // and stands back or comes in; pulling back is what makes the pair of
    // fighters get smaller to frame more room.
    public sealed class FatalFightCamera
    {
        public float X;
        public int ScreenWidth = 394;
        public float FieldOfView = 26f;
        public float PitchDown = 3f;
        public float FloorRow = 212f;
        public float MinDistance = 8.6f;
        public float MaxDistance = 11f;
        public float EdgeMargin = 1.1f;
        public float FollowRate = 6f;

        // The walls: beyond either end of these the camera must not look.
        public float StageLeft = -7f;
        public float StageRight = 7f;

        // Room kept around the bodies when they are held inside the picture.
        public float BodyPad = 0.1f;

        // How far past a wall the view may be carried to keep a body in shot.
        public float BodyOvershoot = 0.8f;

        // How far past a wall a body must reach before the view follows it out.
        public float WallSlack = 0.08f;

        // How far the camera is stood back. Eased toward the framing the
        // fighters want, so the shots roll in rather than jump.
        public float Distance = 8.6f;
        public float FollowDistance { get; private set; } = 8.6f;

        public void SetStage(FatalFightStage stage)
        {
            StageLeft = stage.Left;
            StageRight = stage.Right;
            allowLeft = StageLeft;
            allowRight = StageRight;
        }

        // Read: the distance at which the focal length is what it names.
        public float Focal
        {
            get
            {
                // FieldOfView spans 120 rows either side of centre, so Focal is in rows per unit
                // of depth. At 26 degrees, tan(13) is about 0.231 and Focal is about 520.
                return 120.0f
                    / (float)System.Math.Tan(FieldOfView * 0.5 * System.Math.PI / 180.0);
            }
        }

        // The half width of the picture in world units at the current distance,
        // or at any other one.
        public float HalfWidth { get { return HalfWidthAt(Distance); } }
        public float HalfWidthAt(float distance)
        {
            // With the defaults, 197 * 8.6 / 520 is about 3.26 at MinDistance and 4.17 at
            // MaxDistance.
            return ScreenWidth * 0.5f * distance / Focal;
        }

        public void Snap(float x1, float x2)
        {
            FollowDistance = WantedDistance(x1, x2);
            FollowX = WantedX(x1, x2, FollowDistance);
            Cut();
        }

        // Read: where the camera will come to rest, which is not where it is.
        public float FollowX { get; private set; }

        // and whether the bodies are what decides the sideways position.
        public bool Containing { get; private set; }

        public void Follow(float x1, float x2, float dt)
        {
            // read the two offsets off before either target moves
            float pan = X - FollowX;
            float zoom = Distance - FollowDistance;

            FollowDistance = Dunk98Util.Approach(FollowDistance,
                WantedDistance(x1, x2), FollowRate, dt);
            FollowX = Dunk98Util.Approach(FollowX,
                WantedX(x1, x2, FollowDistance), FollowRate, dt);

            // following the fighters and staying between the walls are two
            // different rules
            FollowX = ClampX(FollowX, FollowDistance);

            // While the bodies hold the camera, the offsets are kept unchanged. The view then
            // stays where Contain put it relative to a follow target that keeps moving. Otherwise
            // both offsets decay to nothing.
            if (!Containing)
            {
                pan = Settle(Dunk98Util.Approach(pan, 0f, FollowRate, dt));
                zoom = Settle(Dunk98Util.Approach(zoom, 0f, FollowRate, dt));
            }
            // The zoom offset may lift Distance above FollowDistance only up to MaxDistance, or up
            // to FollowDistance if that is larger. There is no lower bound here.
            Distance = System.Math.Min(System.Math.Max(MaxDistance, FollowDistance),
                FollowDistance + zoom);
            X = FollowX + pan;

            // while the bodies hold the camera, ease back off whichever wall
            // it has been carried past
            if (Containing)
            {
                // A wall that a body has been allowed past counts as no excess on that side.
                float rightBy = allowRight > StageRight ? 0f : X + HalfWidth - StageRight;
                float leftBy = allowLeft < StageLeft ? 0f : StageLeft - (X - HalfWidth);
                // When both edges are past their walls, the picture is wider than the stage and
                // neither side is eased.
                if (rightBy > 0f && leftBy <= 0f)
                {
                    // This removes one easing step of the excess, not all of it.
                    X -= rightBy - Settle(Dunk98Util.Approach(rightBy, 0f, FollowRate, dt));
                }
                else if (leftBy > 0f && rightBy <= 0f)
                {
                    X += leftBy - Settle(Dunk98Util.Approach(leftBy, 0f, FollowRate, dt));
                }
            }

            // and finally the stage's own end, with the overshoot allowed
            X = Dunk98SimMath.Clamp(X, StageLeft - BodyOvershoot + HalfWidth, StageRight + BodyOvershoot - HalfWidth);
        }

        // Keeps the span minX..maxX (plus BodyPad) inside the picture, standing
        // back up to MaxDistance if it is wider than the picture, and letting
        // the view past a wall only as far as a body reaches past it.
        public void Contain(float minX, float maxX)
        {
            // For example, with minX -7.5 the view may reach -7.5. With minX -7.05 it is still
            // within WallSlack and stays at the wall. It never goes beyond StageLeft -
            // BodyOvershoot, -7.8.
            allowLeft = minX < StageLeft - WallSlack
                ? System.Math.Max(StageLeft - BodyOvershoot, minX) : StageLeft;
            allowRight = maxX > StageRight + WallSlack
                ? System.Math.Min(StageRight + BodyOvershoot, maxX) : StageRight;

            float pad = BodyPad;
            float reachWeLeft = minX - pad;
            float reachWeRight = maxX + pad;
            float halfAtFollow = HalfWidthAt(FollowDistance);
            // This is measured against the framing Follow is easing toward, not the current
            // picture. Containing means that framing alone would lose a body.
            Containing = reachWeLeft < FollowX - halfAtFollow
                || reachWeRight > FollowX + halfAtFollow;

            float half = HalfWidth;

            // already inside the picture: nothing to do
            if (reachWeLeft >= X - half && reachWeRight <= X + half)
            {
                // The wall allowances above are still updated on this early return.
                return;
            }

            float sphere = (reachWeRight - reachWeLeft) * 0.5f;
            if (sphere > half)
            {
                // wider than the picture at this distance: stand back further,
                // if the limit allows it
                float needed = sphere * Focal / (ScreenWidth * 0.5f);
                // Distance only grows here and is capped at MaxDistance. A span still wider than
                // the picture then cannot be held whole.
                Distance = System.Math.Max(Distance, System.Math.Min(MaxDistance, needed));
                half = HalfWidth;
            }

            // the right end is taken first, then the left
            float target = X;
            if (reachWeRight > target + half)
            {
                target = reachWeRight - half;
            }
            // The left end is applied last, so it wins when both cannot fit. For example, with
            // half 4.17 and a span of -5.1..4.1 from X = 0, target becomes -0.93.
            if (reachWeLeft < target - half)
            {
                target = reachWeLeft + half;
            }
            float half0 = HalfWidth;
            // Each bound is the allowance edge, or the current X when that is already further out,
            // but never past the overshoot limit. So this clamp only stops the view moving further
            // out; Follow eases it back in.
            float seen = System.Math.Min(allowLeft + half0,
                System.Math.Max(X, StageLeft - BodyOvershoot + half0));
            float max = System.Math.Max(allowRight - half0,
                System.Math.Min(X, StageRight + BodyOvershoot - half0));
            // When the bounds cross, the view centres on the allowed span.
            X = seen > max
                ? (allowLeft + allowRight) * 0.5f
                : Dunk98SimMath.Clamp(target, seen, max);
        }

        void Cut()
        {
            X = FollowX;
            Distance = FollowDistance;
            // Any hold from Contain and any wall allowance are dropped, so the next Follow starts
            // from plain framing.
            Containing = false;
            allowLeft = StageLeft;
            allowRight = StageRight;
        }

        // offsets under this are treated as settled
        static float Settle(float offset)
        {
            return System.Math.Abs(offset) < 0.002f ? 0f : offset;
        }

        float allowLeft = -7f, allowRight = 7f;

        /// <summary>
        /// For example, a gap of 6 gives (3 + 1.1) * 520 / 197, about 10.8. A gap of 4 gives about
        /// 8.2 and is raised to MinDistance.
        /// </summary>
        float WantedDistance(float x1, float x2)
        {
            // How far back to stand: half the gap between the fighters plus
            // the breathing room, converted through the focal length.
            return Dunk98SimMath.Clamp(
                (System.Math.Abs(x2 - x1) * 0.5f + EdgeMargin) * Focal
                    / (ScreenWidth * 0.5f),
                MinDistance, MaxDistance);
        }

        float WantedX(float x1, float x2, float distance)
        {
            // looked at from wherever the fighters are
            return ClampX((x1 + x2) * 0.5f, distance);
        }

        // The camera is never allowed to see past the stage.
        public void ClampToStage()
        {
            FollowX = ClampX(FollowX, FollowDistance);
            // Through Cut, this also snaps X and Distance to the follow targets.
            Cut();
        }

        float ClampX(float x, float distance)
        {
            float half = HalfWidthAt(distance);
            float lo = StageLeft + half, hi = StageRight - half;
            // When the picture is wider than the stage, both ends cannot be hidden, so the view
            // sits at the stage centre.
            return lo > hi ? (StageLeft + StageRight) * 0.5f : Dunk98SimMath.Clamp(x, lo, hi);
        }

        // The camera looks down by PitchDown, lifted so that the floor row
        // lands at FloorRow on screen at every distance.
        public float EyeHeight
        {
            get
            {
                double theta = PitchDown * System.Math.PI / 180.0;
                float f = Focal;
                // Offset of the floor row from the centre row, counted downward.
                float gv0 = FloorRow - 120f;
                float cos = (float)System.Math.Cos(theta), sin = (float)System.Math.Sin(theta);
                // This is Distance * tan(pitch + atan(gv0 / f)), the drop angle from the eye to
                // the floor line at z = 0. With the defaults, atan(92 / 520) is about 10.0
                // degrees, plus 3 gives a tangent of about 0.232, so the eye is about 2.0 up at
                // 8.6. It scales linearly with Distance.
                return Distance * (gv0 * cos + f * sin) / (f * cos - gv0 * sin);
            }
        }

        public Dunk98Vec3 Eye
        {
            get { return new Dunk98Vec3(X, EyeHeight, -Distance); }
        }

        public Dunk98Vec3 Target
        {
            get
            {
                double theta = PitchDown * System.Math.PI / 180.0;
                // This is a unit step along +z, pitched down by PitchDown.
                return Eye + new Dunk98Vec3(0f,
                    -(float)System.Math.Sin(theta), (float)System.Math.Cos(theta));
            }
        }

        public void Apply(FatalFightRaster raster)
        {
            raster.SetCamera(Eye, Target, FieldOfView);
        }
    }

    // ---- Clips ----
    //
    // A clip is a set of keys in 15 Hz ticks and the lookup performed each
    // frame.
    //
    // The data is in struct of arrays form: one array of key tick, one of pose,
    // one of segment mode, with the boxes for key k at hitStart[k] + j.
    public sealed class FatalFightClip
    {
        public const float TickRate = 15f;
        public const float Tick = 1f / TickRate;
        public const int MaxBoxesPerKey = 6;

        public readonly string Name;
        public readonly bool Loop;
        public int TickCount;
        public float Speed;  // metres per second
        public bool InBetweenOnEnter = true;
        int keyCount = 0, boxCount = 0, eventCount = 0;
        int[] keyTicks = new int[8];
        FatalFightPose[] keyPoses = new FatalFightPose[8];
        FatalFightSegment[] keySegments = new FatalFightSegment[8];
        int[] hitStart = new int[8], hitCount = new int[8];
        int[] hurtStart = new int[8], hurtCount = new int[8];
        FatalFightBox[] boxes = new FatalFightBox[16];
        FatalFightClipEvent[] eventIds = new FatalFightClipEvent[4];
        int[] eventTicks = new int[4];

        public FatalFightClip(string name, bool loop)
        {
            Name = name;
            Loop = loop;
        }

        public float Duration { get { return TickCount * Tick; } }
        public int KeyCount { get { return keyCount; } }
        public int KeyTick(int key) { return keyTicks[key]; }
        public FatalFightPose KeyPose(int key) { return keyPoses[key]; }
        public FatalFightSegment KeySegment(int key) { return keySegments[key]; }

        public FatalFightClip Key(int tick, FatalFightPose pose,
            FatalFightSegment segment = FatalFightSegment.Hold)
        {
            // Ticks must strictly increase from 0. KeyAt and the per-key box runs rely on this
            // order.
            if (keyCount > 0 && tick <= keyTicks[keyCount - 1])
            {
                throw new System.ArgumentException(
                    Name + ": key ticks must increase (" + tick + ")");
            }
            if (keyCount == 0 && tick != 0)
            {
                throw new System.ArgumentException(Name
                    + ": the first key must be at tick 0");
            }
            if (keyCount == keyTicks.Length)
            {
                int n = keyCount * 2;
                System.Array.Resize(ref keyTicks, n);
                System.Array.Resize(ref keyPoses, n);
                System.Array.Resize(ref keySegments, n);
                System.Array.Resize(ref hitStart, n); System.Array.Resize(ref hitCount, n);
                System.Array.Resize(ref hurtStart, n); System.Array.Resize(ref hurtCount, n);
            }
            keyTicks[keyCount] = tick;
            keyPoses[keyCount] = pose;
            keySegments[keyCount] = segment;
            hitStart[keyCount] = 0; hitCount[keyCount] = 0;
            hurtStart[keyCount] = 0; hurtCount[keyCount] = 0;
            keyCount++;
            // A later key can extend the clip past a length set earlier by End.
            if (TickCount <= tick) TickCount = tick + 1;
            return this;
        }

        public FatalFightClip Hit(FatalFightBox box) { return AddBox(box, hitStart, hitCount); }
        public FatalFightClip Hurt(FatalFightBox box) { return AddBox(box, hurtStart, hurtCount); }

        FatalFightClip AddBox(FatalFightBox box, int[] start, int[] count)
        {
            if (keyCount == 0)
            {
                throw new System.InvalidOperationException(Name + ": add a key before its boxes");
            }
            int k = keyCount - 1;
            if (count[k] >= MaxBoxesPerKey)
            {
                throw new System.InvalidOperationException(
                    Name + ": too many boxes on key " + k);
            }
            // Hit and hurt boxes share one array, so alternating Hit and Hurt calls splits a key's
            // run. The run is moved to the end to keep each key's boxes contiguous.
            if (count[k] > 0 && start[k] + count[k] != boxCount)
            {
                // the key already has boxes and others were written after
                // them, so start a fresh run at the end
                int first = start[k];
                start[k] = boxCount;
                // The old copies stay in the array unused.
                for (int j = 0; j < count[k]; j++) PushBox(boxes[first + j]);
            }
            else if (count[k] == 0)
            {
                start[k] = boxCount;
            }
            PushBox(box);
            count[k]++;
            return this;
        }

        void PushBox(FatalFightBox box)
        {
            if (boxCount == boxes.Length) System.Array.Resize(ref boxes, boxes.Length * 2);
            boxes[boxCount++] = box;
        }

        // ---- Cue events ----
        //
        // Named ticks inside a clip.
        public FatalFightClip Event(FatalFightClipEvent id, int tick)
        {
            // Event ticks are not range-checked here; Validate reports them.
            if (eventCount == eventIds.Length)
            {
                System.Array.Resize(ref eventIds, eventCount * 2);
                System.Array.Resize(ref eventTicks, eventCount * 2);
            }
            eventIds[eventCount] = id;
            eventTicks[eventCount] = tick;
            eventCount++;
            return this;
        }

        public FatalFightClip End(int tickCount)
        {
            if (keyCount > 0 && tickCount <= keyTicks[keyCount - 1])
            {
                throw new System.ArgumentException(Name + ": End must be after the last key");
            }
            TickCount = tickCount;
            return this;
        }

        public FatalFightClip WithSpeed(float metresPerSecond)
        {
            Speed = metresPerSecond;
            return this;
        }

        public FatalFightClip NoInBetween()
        {
            InBetweenOnEnter = false;
            return this;
        }

        // Fits hurt boxes to every key that has none of its own.
        public void FitHurtBoxes(FatalFightBody body)
        {
            FatalFightSkeleton solver = new FatalFightSkeleton();
            FatalFightBox[] fit = new FatalFightBox[3];
            for (int k = keyCount, i = 0; i < k; i++)
            {
                // Fitted keys then count as having boxes, so a repeat call leaves them alone
                // unless the fit returned none.
                if (hurtCount[i] > 0) continue;  // authored: leave it
                solver.Solve(keyPoses[i], body, 0f, 0f, 1);
                int n = solver.FitHurtBoxes(fit, 0);
                hurtStart[i] = boxCount;
                for (int j = 0; j < n; j++) PushBox(fit[j]);
                hurtCount[i] = n;
            }
        }

        // A construction-time audit rather than an assertion at play time,
        // because a clip is shared data sampled on many frames.
        public string Validate()
        {
            if (keyCount == 0) return Name + ": no keys";
            if (TickCount <= keyTicks[keyCount - 1]) return Name + ": TickCount must be past the last key";
            for (int i = 0; i < eventCount; i++)
            {
                if (eventTicks[i] < 0 || eventTicks[i] >= TickCount)
                {
                    return Name + ": event " + eventIds[i] + " outside the clip";
                }
            }
            return null;
        }

        // Which tick this time is on, wrapping for a looping clip and clamping
        // at TickCount - 1 otherwise. Floor, never truncation, so a negative
        // time does not land on tick 0 early.
        public int TickAt(float time)
        {
            // The small bias puts a time that should fall exactly on a tick, but rounds slightly
            // below, onto that tick.
            int t = (int)System.Math.Floor(time * TickRate + 1e-4f);
            if (TickCount <= 0) return 0;
            if (Loop)
            {
                t %= TickCount;
                // C# % keeps the sign of the dividend. For example, with TickCount 10, -3 stays -3
                // and is moved to 7.
                return t < 0 ? t + TickCount : t;
            }
            return t < 0 ? 0 : (t < TickCount ? t : TickCount - 1);
        }

        public int KeyAt(int tick)
        {
            // This finds the last key at or before the tick; ticks before 0 use key 0.
            int k = 0;
            while (k + 1 < keyCount && keyTicks[k + 1] <= tick) k++;
            return k;
        }

        public FatalFightPose Sample(float time)
        {
            return SampleTick(TickAt(time));
        }

        public FatalFightPose SampleTick(int tick)
        {
            int k = KeyAt(tick);
            // Poses change only per whole tick, so a blended segment still steps at 15 Hz.
            if (keySegments[k] == FatalFightSegment.Hold || tick == keyTicks[k])
            {
                return keyPoses[k];
            }
            int nextTick; FatalFightPose next;
            if (k + 1 < keyCount)
            {
                nextTick = keyTicks[k + 1];
                next = keyPoses[k + 1];
            }
            else if (Loop)
            {
                // A looping clip's last key blends toward key 0, reached at TickCount. A
                // non-looping one holds.
                nextTick = TickCount;
                next = keyPoses[0];
            }
            else
            {
                return keyPoses[k];
            }
            // For example, keys at ticks 0 and 6 give u = 1/3 at tick 2.
            float u = (tick - keyTicks[k]) / (float)(nextTick - keyTicks[k]);
            return FatalFightPose.Lerp(keyPoses[k], next, u);
        }

        public int HitBoxesAt(float time, FatalFightBox[] destination)
        {
            // Boxes come from the key in effect and are never blended.
            int k = KeyAt(TickAt(time));
            return CopyBoxes(hitStart[k], hitCount[k], destination);
        }

        public int HurtBoxesAt(float time, FatalFightBox[] destination)
        {
            int k = KeyAt(TickAt(time));
            return CopyBoxes(hurtStart[k], hurtCount[k], destination);
        }

        // Straight from a key, for the common case where the caller already knows
        // which one it wants.
        public int HitBoxesOfKey(int key, FatalFightBox[] destination)
        {
            return CopyBoxes(hitStart[key], hitCount[key], destination);
        }

        public int HurtBoxesOfKey(int key, FatalFightBox[] destination)
        {
            return CopyBoxes(hurtStart[key], hurtCount[key], destination);
        }

        int CopyBoxes(int start, int count, FatalFightBox[] destination)
        {
            // Boxes past the destination's length are dropped. The return value is the number
            // copied.
            int n = System.Math.Min(count, destination.Length);
            for (int i = 0; i < n; i++) destination[i] = boxes[start + i];
            return n;
        }

        // ---- Event queries ----

        public int EventCount(FatalFightClipEvent id)
        {
            int n = 0;
            for (int i = 0; i < eventCount; i++)
            {
                if (eventIds[i] == id) n++;
            }
            return n;
        }

        public int EventTick(FatalFightClipEvent id, int occurrence = 0)
        {
            for (int i = 0; i < eventCount; i++)
            {
                // Only matching entries count down, so this is the occurrence-th match in the
                // order added, not sorted by tick.
                if (eventIds[i] == id && occurrence-- == 0) return eventTicks[i];
            }
            return -1;
        }

        public float EventTime(FatalFightClipEvent id, int occurrence = 0)
        {
            int tick = EventTick(id, occurrence);
            return tick < 0 ? -1f : tick * Tick;
        }

        public bool HasEvent(FatalFightClipEvent id) { return EventTick(id) >= 0; }

        // ---- Read-only view of the cue table ----
        //
        // Count, then id and tick by index, so reading the table allocates
        // nothing.
        public int EventTotal { get { return eventCount; } }
        public FatalFightClipEvent EventIdAt(int index) { return eventIds[index]; }
        public int EventTickAt(int index) { return eventTicks[index]; }
    }
}
