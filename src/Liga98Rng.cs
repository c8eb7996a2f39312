/*
 * Seeded pseudo-random generator. NextUInt applies three xor-shifts to State and returns the high
 * 32 bits of State times a constant. The float, range and rough-normal draws are all built on it.
 */
using System;

namespace InternetCafeIdle
{
    public struct Liga98Rng
    {
        public ulong State;

        public Liga98Rng(ulong seed)
        {
            State = seed * 0x9E3779B97F4A7C15UL + 0x2545F4914F6CDD1DUL;
            // A zero State would stay zero under the xor-shifts.
            if (State == 0UL) State = 0x2545F4914F6CDD1DUL;
        }

        public uint NextUInt()
        {
            ulong x = State;
            x ^= x >> 12;
            x ^= x << 25;
            x ^= x >> 27;
            State = x;
            return (uint)((x * 0x2545F4914F6CDD1DUL) >> 32);
        }

        public float Next() => (NextUInt() >> 8) * (1f / 16777216f);

        public float Range(float a, float b) => a + (b - a) * Next();

        public int Range(int a, int bExclusive)
        {
            // bExclusive must exceed a: Range(12, 30) yields 12 to 29.
            return a + (int)(NextUInt() % (uint)(bExclusive - a));
        }

        // sum of four uniforms: roughly a standard normal
        public float Gauss() => (Next() + Next() + Next() + Next() - 2f) * 1.7320508f;
    }
}
