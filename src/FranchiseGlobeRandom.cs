/*
 * Seeded generator whose state advances by a fixed step; Next scrambles it with shifts and
 * multiplies and divides by 2^32 for a value in [0, 1).
 */
using System.Runtime.ExceptionServices;
using UnityEngine;

namespace InternetCafeIdle
{
    public struct FranchiseGlobeRandom
    {
        private uint state;

        public FranchiseGlobeRandom(int seed)
        {
            state = unchecked((uint)seed);
        }

        public double Next()
        {
            state += 0x6D2B79F5u;
            uint t = state;
            t = (t ^ (t >> 15)) * (1u | t);
            t = (t + ((t ^ (t >> 7)) * (61u | t))) ^ t;
            return (t ^ (t >> 14)) / 4294967296d;
        }
    }
}
