/*
 * Keeps the last 32 wall hits and explosions in parallel fixed arrays written round-robin by
 * Record, so each new entry overwrites the oldest. Draw walks every used slot each frame and turns
 * sim ticks since the hit into an effect frame. It pulls the point toward the camera and passes it
 * to CoreFx.DrawBlast or DrawPuff.
 */
using System;

namespace InternetCafeIdle
{
    // Ring buffer of recent wall hits and explosions, drawn as impact puffs and blasts.
    public sealed class CoreImpactRing
    {
        /// <summary>
        /// Slot count of the ring; the 33rd record overwrites slot 0.
        /// </summary>
        public const int Capacity = 32;

        public const int KindBullet = 0;

        public const int KindPellet = 1;

        public const int KindRocket = 2;

        public const int KindBurst = 3;

        public const float RocketSize = 2.2f;

        public const float BurstSize = 1.5f;

        private readonly float[] x = new float[Capacity];
        private readonly float[] y = new float[Capacity];
        private readonly float[] z = new float[Capacity];
        /// <summary>
        /// Sim tick at which each slot was recorded; Draw measures age from it.
        /// </summary>
        private readonly int[] stamp = new int[Capacity];
        private readonly byte[] kind = new byte[Capacity];
        private readonly bool[] used = new bool[Capacity];
        /// <summary>
        /// Slot the next Record writes; it wraps to 0 after Capacity − 1.
        /// </summary>
        private int next;

        public void Clear()
        {
            // Only the used flags are reset; the stale positions stay but are skipped by Draw.
            for (var i = 0; i < Capacity; i++) used[i] = false;
            next = 0;
        }

        public void Record(in Shooter98SimEvent e, int tick)
        {
            int k;
            // HitWall with Arg 1 is a pellet and any other Arg a bullet. Explode with Arg 3 is a
            // rocket and otherwise a burst. Other events return before next moves.
            if (e.Kind == Shooter98EventKind.HitWall)
                k = e.Arg == 1 ? KindPellet : KindBullet;
            else if (e.Kind == Shooter98EventKind.Explode)
                k = e.Arg == 3 ? KindRocket : KindBurst;
            else
                return;
            x[next] = e.X;
            y[next] = e.Y;
            z[next] = e.Z;
            stamp[next] = tick;
            kind[next] = (byte)k;
            used[next] = true;
            next = (next + 1) % Capacity;
        }

        // Each effect is pulled toward the camera by half its size, but never
        // more than 45% of the distance, so it sits in front of the wall it hit
        // without reaching the lens.
        public void Draw(CoreFx fx, Shooter98Renderer r, Shooter98Level lv, Shooter98Camera cam, int simTick)
        {
            for (var i = 0; i < Capacity; i++)
            {
                if (!used[i]) continue;
                // Integer scaling of sim ticks to effect frames: 5 ticks gives 75 / 35 = 2.
                var age = (simTick - stamp[i]) * 15 / 35;
                // Rockets and bursts, the two kinds from KindRocket up, use the eight-frame blast.
                // Other kinds use the puff.
                var blast = kind[i] >= KindRocket;
                if (age < 0 || age >= (blast ? fx.Explosion.Length : CoreFx.ImpactFrames)) continue;
                float size = kind[i] == KindRocket ? RocketSize
                    : kind[i] == KindBurst ? BurstSize
                    : kind[i] == KindPellet ? CoreFx.PuffPelletSize : CoreFx.PuffBulletSize;
                float dx = cam.X - x[i], dy = cam.Y - y[i], dz = cam.Z - z[i];
                float d = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
                // With a rocket of size 2.2 two units away, the pull is min(1.1, 0.9) / 2 = 0.45
                // of the offset. At a distance of 0.001 or less, no pull is applied.
                float pull = d > 0.001f ? Math.Min(size * .5f, d * .45f) / d : 0f;
                var px = x[i] + dx * pull;
                var py = y[i] + dy * pull;
                var pz = z[i] + dz * pull;
                if (blast)
                {
                    // The slot index is used as the variant, so neighbouring blasts cycle through
                    // the four blast sets.
                    fx.DrawBlast(r, px, py, pz, size, i, age);
                    continue;
                }
                // Light is sampled at the hit point itself, not the pulled point, and kept at
                // least SmokeMinLight.
                fx.DrawPuff(r, px, py, pz, size, age, 
                    Math.Max(lv.LightAt(x[i], z[i], 0), CoreFx.SmokeMinLight));
            }
        }
    }
}
