/*
 * Holds one animation's key poses and times and answers queries by clip time. Wrap maps any time
 * into the clip, by modulo for looping clips and by clamping otherwise; Segment finds the key pair
 * and blend weight, which Sample and RootMotion interpolate. Events, set through chained SetEvent
 * calls, mark moments, and the Release to GripTouch interval also bounds the jump arc that
 * replaces the root height. A separate hold track picks the ball-hold mode by time.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    // One animation clip: pose keys at their times, looping or clamped, with event times,
    // ball-hold switches and an optional jump arc on the root.
    public sealed class Dunk98Clip
    {
        /// <summary>
        /// TickCount rounds Duration at this rate, e.g. 0.8 s gives 12 ticks.
        /// </summary>
        public const float TickRate = 15f;
        public const float Tick = 1f / TickRate;
        private const int EventCount = 7;

        public readonly Dunk98ClipId Id;
        public readonly float Duration;
        public readonly bool Loop;
        public float Speed;
        public float JumpHeight;

        private readonly float[] times;
        private readonly Dunk98Pose[] keys;
        /// <summary>
        /// A value of -1 means the event is unset; HasEvent tests for zero or more.
        /// </summary>
        private readonly float[] events = { -1f, -1f, -1f, -1f, -1f, -1f, -1f };

        // Direction of travel in the actor's own space; forward by default.
        public Dunk98Vec3 TravelAxis = new Dunk98Vec3(0, 0, 1);
        public Dunk98Vec3 BouncePoint;

        // Shape of the jump arc on the root: 4 gives a flat-topped quartic, anything else a
        // parabola. Unread while JumpHeight is zero.
        public int AirShape = 2;

        public int KeyCount
        {
            get { return keys.Length; }
        }

        /// <summary>
        /// Until SetHolds is called, the track is one switch at time 0 to the enum's default value.
        /// </summary>
        private float[] holdTimes = new float[1];
        private Dunk98BallHold[] holdModes = new Dunk98BallHold[1];

        public Dunk98Clip(Dunk98ClipId id, float duration, bool loop, float[] keyTimes, Dunk98Pose[] keyPoses)
        {
            // Rejects mismatched or empty arrays, so key 0 always exists; the arrays are kept by
            // reference, and Segment's scan expects the times in ascending order.
            if (keyTimes.Length != keyPoses.Length || keyTimes.Length == 0)
            {
                throw new ArgumentException("Dunk98Clip " + id + ": key times and poses differ in length.");
            }
            Id = id;
            Duration = duration;
            Loop = loop;
            times = keyTimes;
            keys = keyPoses;
        }

        public string Name
        {
            get { return Id.ToString(); }
        }

        public int TickCount
        {
            get { return (int)Math.Round(Duration * TickRate); }
        }

        public float EventTime(Dunk98ClipEvent e)
        {
            return events[(int)e];
        }

        public bool HasEvent(Dunk98ClipEvent e)
        {
            return events[(int)e] >= 0f;
        }

        /// <summary>
        /// Returns the clip so calls can be chained.
        /// </summary>
        public Dunk98Clip SetEvent(Dunk98ClipEvent e, float time)
        {
            events[(int)e] = time;
            return this;
        }

        /// <summary>
        /// HoldAt reads modes by switch index and always reads modes[0], so modes needs at least
        /// one entry and no fewer than switchTimes.
        /// </summary>
        public void SetHolds(float[] switchTimes, Dunk98BallHold[] modes)
        {
            holdTimes = switchTimes;
            holdModes = modes;
        }

        // The hold the track selects at `t`: the latest switch instant at or before it.
        public Dunk98BallHold HoldAt(float t)
        {
            // With switches {0, 0.3} and modes {BothHands, RightGrip}, t = 0.2 gives BothHands and
            // t = 0.5 gives RightGrip.
            t = Wrap(t);
            var hold = holdModes[0];
            for (var i = 0; i < holdTimes.Length; i++)
            {
                if (t >= holdTimes[i])
                {
                    hold = holdModes[i];
                }
            }
            return hold;
        }

        /// <summary>
        /// For a loop of duration 1, t = -0.25 gives 0.75; otherwise time is clamped to
        /// 0..Duration.
        /// </summary>
        public float Wrap(float t)
        {
            if (Loop)
            {
                t %= Duration;
                if (t < 0f) t += Duration;
                return t;
            }
            return t < 0f ? 0f : (t > Duration ? Duration : t);
        }

        public Dunk98Pose Sample(float t)
        {
            t = Wrap(t);
            Segment(t, out var i, out var next, out var w);
            var pose = next == i ? keys[i] : Dunk98Pose.Lerp(keys[i], keys[next], w);

            // The jump lift replaces the keys' root height.
            pose.RootY = JumpLift(t);
            return pose;
        }

        // The root's own displacement at `t`, interpolated between keys, with the jump lift.
        public void RootMotion(float t, out float rootX, out float rootZ, out float rootY)
        {
            t = Wrap(t);
            Segment(t, out var i, out var next, out var w);
            rootX = keys[i].RootX + (keys[next].RootX - keys[i].RootX) * w;
            rootZ = keys[i].RootZ + (keys[next].RootZ - keys[i].RootZ) * w;
            rootY = JumpLift(t);
        }

        private float JumpLift(float t)
        {
            var t0 = events[(int)Dunk98ClipEvent.Release];
            var t1 = events[(int)Dunk98ClipEvent.GripTouch];
            // Lift exists only strictly between Release and GripTouch, and only when both are set
            // in that order and JumpHeight is positive.
            if (JumpHeight <= 0f || t0 < 0f || t1 <= t0 || t <= t0 || t >= t1)
            {
                return 0f;
            }
            // p runs from -1 to 1 across the interval: with t0 = 0.2, t1 = 0.6 and t = 0.3, p =
            // -0.5, giving 0.75 of JumpHeight as a parabola or 0.9375 as a quartic.
            var p = 2f * (t - t0) / (t1 - t0) - 1f;
            var arc = AirShape == 4 ? p * p * p * p : p * p;
            return JumpHeight * (1f - arc);
        }

        /// <summary>
        /// Before the first key, key 0 is returned unblended. Past the last key, a clamped clip
        /// holds that key, while a loop blends toward key 0 across the wrap gap: with duration 1,
        /// times {0.1, 0.5, 0.9} and t = 0.95, span is 0.2 and w is 0.25.
        /// </summary>
        private void Segment(float t, out int i, out int next, out float w)
        {
            var count = keys.Length;
            if (count == 1 || t < times[0])
            {
                i = 0;
                next = 0;
                w = 0f;
                return;
            }
            i = count - 1;
            for (var k = 0; k + 1 < count; k++)
            {
                if (t < times[k + 1])
                {
                    i = k;
                    break;
                }
            }
            if (i == count - 1)
            {
                if (!Loop)
                {
                    next = i;
                    w = 0f;
                    return;
                }
                next = 0;
                var span = Duration - times[i] + times[0];
                w = span > 1e-5f ? Dunk98Util.Clamp01((t - times[i]) / span) : 1f;
                return;
            }
            next = i + 1;
            var s = times[next] - times[i];
            // A span of almost zero gives w = 1 instead of dividing by it.
            w = s > 1e-5f ? Dunk98Util.Clamp01((t - times[i]) / s) : 1f;
        }
    }
}
