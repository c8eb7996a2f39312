/*
 * Holds fixed per-motion tables, indexed by the Dunk98Motion value cast to int: length, loop flag,
 * move speed, seven event times, a ball offset, a body depth and an optional travel curve.
 * CreateDefault is where the tables get their values, through the private helpers Set and Events.
 * Event times sit in one flat array, one row per motion. The constructor fills that array with -1
 * so a motion that never gets events reads as having none. TravelAt reads a travel curve at 15
 * samples per second, blends linearly between neighbouring samples and clamps at both ends.
 */
namespace InternetCafeIdle
{
    /// <summary>
    /// Per-motion timing data: length, looping, speed, and where in its own timeline the body
    /// does something the rest of the game has to react to. All times are seconds from the
    /// start of the motion; negative means the motion has no such event.
    /// </summary>
    public sealed class Dunk98ActionTimings
    {
        /// <summary>
        /// Sizes every per-motion array, so each Dunk98Motion cast to int must be below 20 or
        /// indexing throws.
        /// </summary>
        public const int MotionCount = 20;
        /// <summary>
        /// Row stride of the flat events array. Each Dunk98ActionEvent cast to int must be below 7,
        /// or it would land in the next motion's row.
        /// </summary>
        public const int EventCount = 7;

        public readonly float[] Duration = new float[MotionCount];
        public readonly bool[] Loop = new bool[MotionCount];
        public readonly float[] Speed = new float[MotionCount];
        /// <summary>
        /// Row-major, motion * EventCount + event. For example, motion 3 and event 2 sit at index 3
        /// * 7 + 2 = 23.
        /// </summary>
        readonly float[] events = new float[MotionCount * EventCount];
        public readonly Dunk98Vec3[] BallOffset = new Dunk98Vec3[MotionCount];
        /// <summary>
        /// Only Layup and Dunk are given a depth in CreateDefault; every other motion stays at 0.
        /// </summary>
        public readonly float[] BodyDepth = new float[MotionCount];
        /// <summary>
        /// Jagged, with null for any motion without a curve. Each curve holds one sample per
        /// fifteenth of a second, starting at t = 0.
        /// </summary>
        public readonly float[][] Travel = new float[MotionCount][];

        public Dunk98ActionTimings()
        {
            // Without this, untouched slots would read 0, which is a real time, instead of the
            // negative "no such event".
            for (var i = 0; i < events.Length; i++)
            {
                events[i] = -1f;
            }
        }

        /// <summary>
        /// Returns -1 for any event a motion was never given, so callers must test for a negative
        /// value before using the time.
        /// </summary>
        public float EventTime(Dunk98Motion motion, Dunk98ActionEvent e)
        {
            return events[(int)motion * EventCount + (int)e];
        }

        /// <summary>
        /// Overwrites the slot. There is no check that the time falls inside the motion's Duration.
        /// </summary>
        public void SetEvent(Dunk98Motion motion, Dunk98ActionEvent e, float time)
        {
            events[(int)motion * EventCount + (int)e] = time;
        }

        /// <summary>
        /// How far the body has moved from where it started, <paramref name="t"/> seconds in.
        /// Zero for any motion this table has no travel column for.
        /// </summary>
        public float TravelAt(Dunk98Motion motion, float t)
        {
            var column = Travel[(int)motion];
            if (column == null || column.Length == 0)
            {
                return 0f;
            }
            // Sample position at 15 per second. For Layup at t = 0.5, at = 7.5, frame 7 and f =
            // 0.5, giving 1.55 + (1.73 - 1.55) * 0.5 = 1.64.
            var at = t * 15f;
            // A zero or negative time gives the first sample.
            if (at <= 0f)
            {
                return column[0];
            }
            var frame = (int)at;
            // At or past the last sample pair the curve holds its final value. Layup has 21
            // samples, so from 20 / 15 ≈ 1.333 s it returns 2.70.
            if (frame >= column.Length - 1)
            {
                return column[column.Length - 1];
            }
            // Fractional part in [0, 1) that weights the linear blend toward the next sample.
            var f = at - frame;
            return column[frame] + (column[frame + 1] - column[frame]) * f;
        }

        /// <summary>
        /// Length, whether the clip loops, its move speed, its events, and — for the
        /// ball-carrying clips — where the ball sits relative to the body.
        /// </summary>
        public static Dunk98ActionTimings CreateDefault()
        {
            var t = new Dunk98ActionTimings();

            // Arguments are duration in seconds, loop and move speed. Motions that stay in place
            // get speed 0.
            t.Set(Dunk98Motion.Stand, 3.2f, true, 0f);
            t.Set(Dunk98Motion.StandBall, 2.4f, true, 0f);
            t.Set(Dunk98Motion.StandDribble, 0.6667f, true, 0f);
            t.Set(Dunk98Motion.Run, 0.6667f, true, 5.0f);
            t.Set(Dunk98Motion.DribbleRun, 0.6667f, true, 4.2f);
            t.Set(Dunk98Motion.Jog, 0.8000f, true, 3.0f);
            t.Set(Dunk98Motion.JogDribble, 0.8000f, true, 3.0f);
            t.Set(Dunk98Motion.Defense, 1.6000f, true, 0f);
            t.Set(Dunk98Motion.Shuffle, 0.4000f, true, 1.5f);
            t.Set(Dunk98Motion.JumpShot, 1.3333f, false, 0f);
            t.Set(Dunk98Motion.Layup, 1.3333f, false, 0f);
            t.Set(Dunk98Motion.Dunk, 1.4667f, false, 0f);
            t.Set(Dunk98Motion.Pass, 0.6f, false, 0f);
            t.Set(Dunk98Motion.Catch, 0.5333f, false, 0f);
            t.Set(Dunk98Motion.Steal, 0.6f, false, 0f);
            t.Set(Dunk98Motion.Contest, 0.8667f, false, 0f);
            t.Set(Dunk98Motion.Rebound, 1.0f, false, 0f);
            t.Set(Dunk98Motion.Celebrate, 1.2f, false, 0f);
            t.Set(Dunk98Motion.Dejected, 1.0f, false, 0f);
            t.Set(Dunk98Motion.Inbound, 0.8f, false, 0f);

            // Motions never passed to Events, such as Stand, Run and Defense, keep -1 for every
            // kind. Times are not ordered by kind: JumpShot releases at 0.6000, before its apex at
            // 0.6333, and Dunk's release and slam share 0.7333.
            t.Events(Dunk98Motion.StandDribble, takeOff: -1, apex: -1, release: 0.0667f, slam: -1, hit: 0.4000f, bounce: 0.2000f, land: -1);
            t.Events(Dunk98Motion.DribbleRun, takeOff: -1, apex: -1, release: 0.0667f, slam: -1, hit: 0.4667f, bounce: 0.2667f, land: -1);
            t.Events(Dunk98Motion.JogDribble, takeOff: -1, apex: -1, release: 0.0667f, slam: -1, hit: 0.6000f, bounce: 0.3333f, land: -1);
            t.Events(Dunk98Motion.JumpShot, takeOff: 0.3333f, apex: 0.6333f, release: 0.6000f, slam: -1, hit: -1, bounce: -1, land: 0.9333f);
            t.Events(Dunk98Motion.Layup, takeOff: 0.3333f, apex: 0.6667f, release: 0.6000f, slam: -1, hit: -1, bounce: -1, land: 1.0000f);
            t.Events(Dunk98Motion.Dunk, takeOff: 0.4000f, apex: 0.7000f, release: 0.7333f, slam: 0.7333f, hit: -1, bounce: -1, land: 1.0000f);
            t.Events(Dunk98Motion.Pass, takeOff: -1, apex: -1, release: 0.2000f, slam: -1, hit: -1, bounce: -1, land: -1);
            t.Events(Dunk98Motion.Catch, takeOff: -1, apex: -1, release: -1, slam: -1, hit: 0.1333f, bounce: -1, land: -1);
            t.Events(Dunk98Motion.Steal, takeOff: -1, apex: -1, release: -1, slam: -1, hit: 0.2000f, bounce: -1, land: -1);
            t.Events(Dunk98Motion.Contest, takeOff: 0.1333f, apex: 0.3667f, release: -1, slam: -1, hit: 0.3333f, bounce: -1, land: 0.6000f);
            t.Events(Dunk98Motion.Rebound, takeOff: 0.2000f, apex: 0.4333f, release: -1, slam: -1, hit: 0.4000f, bounce: -1, land: 0.6667f);
            t.Events(Dunk98Motion.Celebrate, takeOff: 0.2000f, apex: 0.3000f, release: -1, slam: -1, hit: -1, bounce: -1, land: 0.4000f);
            t.Events(Dunk98Motion.Inbound, takeOff: -1, apex: -1, release: 0.2667f, slam: -1, hit: -1, bounce: -1, land: -1);

            // Only these ten motions get an offset. Every other motion keeps the array's default
            // element.
            t.BallOffset[(int)Dunk98Motion.StandBall] = new Dunk98Vec3(0.1264f, 1.0721f, 0.5983f);
            t.BallOffset[(int)Dunk98Motion.JumpShot] = new Dunk98Vec3(0.2150f, 2.8946f, 0.2230f);
            t.BallOffset[(int)Dunk98Motion.Layup] = new Dunk98Vec3(0.3121f, 3.0110f, 1.9226f);
            t.BallOffset[(int)Dunk98Motion.Dunk] = new Dunk98Vec3(0.1619f, 3.2329f, 2.1684f);
            t.BallOffset[(int)Dunk98Motion.Pass] = new Dunk98Vec3(0f, 1.3607f, 0.9527f);
            t.BallOffset[(int)Dunk98Motion.Inbound] = new Dunk98Vec3(0f, 1.7375f, 0.9569f);
            t.BallOffset[(int)Dunk98Motion.Catch] = new Dunk98Vec3(0f, 1.5960f, 0.7262f);
            t.BallOffset[(int)Dunk98Motion.Rebound] = new Dunk98Vec3(0f, 2.7829f, 0.0739f);
            t.BallOffset[(int)Dunk98Motion.Steal] = new Dunk98Vec3(-0.0361f, 0.5841f, 0.8362f);
            t.BallOffset[(int)Dunk98Motion.Contest] = new Dunk98Vec3(0.3134f, 2.7118f, 0.0331f);

            t.BodyDepth[(int)Dunk98Motion.Layup] = 1.9f;
            t.BodyDepth[(int)Dunk98Motion.Dunk] = 1.7606f;

            // Each curve's last sample falls at the motion's Duration. Layup has 21 samples (20 /
            // 15 = 1.3333), Dunk 23 (1.4667), Pass and Steal 10 (0.6) and Inbound 13 (0.8).
            t.Travel[(int)Dunk98Motion.Layup] = new[]
            {
                0f, 0.26f, 0.52f, 0.78f, 0.98f, 1.15f, 1.35f, 1.55f, 1.73f, 1.90f,
                2.05f, 2.20f, 2.35f, 2.47f, 2.57f, 2.65f, 2.68f, 2.69f, 2.70f, 2.70f, 2.70f,
            };
            t.Travel[(int)Dunk98Motion.Dunk] = new[]
            {
                0f, 0.27f, 0.55f, 0.80f, 0.95f, 1.00f, 1.10f, 1.25f, 1.38f, 1.48f,
                1.56f, 1.62f, 1.66f, 1.70f, 1.73f, 1.76f, 1.76f, 1.76f, 1.77f, 1.78f, 1.78f, 1.78f, 1.78f,
            };
            t.Travel[(int)Dunk98Motion.Pass] = new[]
            {
                0f, 0.00f, 0.08f, 0.14f, 0.14f, 0.14f, 0.14f, 0.14f, 0.14f, 0.14f,
            };
            t.Travel[(int)Dunk98Motion.Steal] = new[]
            {
                0f, 0.00f, 0.12f, 0.25f, 0.25f, 0.25f, 0.25f, 0.25f, 0.25f, 0.25f,
            };
            t.Travel[(int)Dunk98Motion.Inbound] = new[]
            {
                0f, 0.00f, 0.00f, 0.06f, 0.14f, 0.14f, 0.14f, 0.14f, 0.14f, 0.14f, 0.14f, 0.14f, 0.14f,
            };
            return t;
        }

        void Set(Dunk98Motion motion, float duration, bool loop, float speed)
        {
            Duration[(int)motion] = duration;
            Loop[(int)motion] = loop;
            Speed[(int)motion] = speed;
        }

        /// <summary>
        /// Writes all seven kinds, so one call replaces a motion's whole event row.
        /// </summary>
        void Events(Dunk98Motion motion, float takeOff, float apex, float release, float slam, float hit, float bounce, float land)
        {
            SetEvent(motion, Dunk98ActionEvent.TakeOff, takeOff);
            SetEvent(motion, Dunk98ActionEvent.Apex, apex);
            SetEvent(motion, Dunk98ActionEvent.Release, release);
            SetEvent(motion, Dunk98ActionEvent.Slam, slam);
            SetEvent(motion, Dunk98ActionEvent.Hit, hit);
            SetEvent(motion, Dunk98ActionEvent.Bounce, bounce);
            SetEvent(motion, Dunk98ActionEvent.Land, land);
        }
    }
}
