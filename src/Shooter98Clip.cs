using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    // An ordered list of poses and how many whole ticks each is held.
    public sealed class Shooter98Clip
    {
        public readonly string Name;
        public readonly bool Loop;

        private readonly List<Shooter98Pose> poses = new List<Shooter98Pose>();
        private readonly List<int> holds = new List<int>();

        public int TickCount { get; private set; } // whole clip length in ticks
        public int KeyCount { get { return poses.Count; } }
        public float Duration { get { return TickCount * Shooter98PoseClock.TickSeconds; } }

        public Shooter98Clip(string name, bool loop)
        {
            Name = name;
            Loop = loop;
        }

        // `holdTicks` is how long this pose is shown, past the previous key's hold.
        public Shooter98Clip Key(Shooter98Pose pose, int holdTicks)
        {
            // Every hold is at least one tick, so TickCount is positive whenever a key exists and
            // the loop modulo never divides by zero.
            if (pose == null || holdTicks < 1)
                throw new ArgumentException("Shooter98Clip.Key: pose missing or hold < 1 tick");
            poses.Add(pose);
            holds.Add(holdTicks);
            TickCount += holdTicks;
            return this;
        }

        // Index of the key in effect on a tick. Looping clips wrap; non-looping clips hold their final key
        // past the end, so a caller never indexes out of range.
        public int KeyAtTick(int tick)
        {
            if (poses.Count == 0)
                throw new InvalidOperationException("Shooter98Clip '" + Name + "' has no keys");
            // Clamping first keeps the loop modulo from producing a negative tick.
            if (tick < 0) tick = 0;
            // Example: holds 2 and 3 make 5 ticks. Tick 7 wraps to 2, which is past key 0's two
            // ticks, so it lands in key 1.
            if (Loop) tick %= TickCount;
            else if (tick >= TickCount) return poses.Count - 1;

            for (int i = 0; i < holds.Count; i++)
            {
                if (tick < holds[i]) return i;
                tick -= holds[i];
            }
            return poses.Count - 1;
        }

        public Shooter98Pose PoseAtTick(int tick) { return poses[KeyAtTick(tick)]; }
        public Shooter98Pose PoseAt(float seconds) { return PoseAtTick(Shooter98PoseClock.Tick(seconds)); }

        // True once a non-looping clip has played past its last tick.
        public bool IsFinished(float seconds)
        {
            int tick = Shooter98PoseClock.Tick(seconds);
            // A looping clip never finishes. Tick == TickCount already counts as finished.
            return !Loop && tick >= TickCount;
        }
    }
}
