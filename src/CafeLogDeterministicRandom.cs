/*
 * A seeded pseudo-random generator and stateless hash helpers whose results depend only on their
 * inputs. The struct keeps one uint state; each draw adds a constant to it and scrambles the
 * result, and the bounded, float and double draws are built on NextUInt. Constructors turn a seed,
 * or a customer and cafe pair through CombineSeed, into a starting state through Mix. Because it
 * is a struct, a copy carries its own state, so drawing from a copy does not advance the original.
 */
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    /// <summary>UnityEngine.Random に依存しない、再現可能な32-bitハッシュと疑似乱数。</summary>
    public struct CafeLogDeterministicRandom
    {
        private const uint SeedSalt = 0x9E3779B9u;
        private uint state;

        public int Seed { get; }

        /// <summary>
        /// A mixed state of zero is replaced with a fixed nonzero value, so no seed starts from
        /// zero.
        /// </summary>
        public CafeLogDeterministicRandom(int seed)
        {
            Seed = seed;
            state = Mix(unchecked((uint)seed + 0x9E3779B9u));
            if (state == 0u)
            {
                state = 0xA341316Cu;
            }
        }

        public CafeLogDeterministicRandom(int customerId, int cafeSeed)
            : this(CombineSeed(customerId, cafeSeed))
        {
        }

        public uint NextUInt()
        {
            state += 0x6D2B79F5u;
            var value = state;
            value = (value ^ (value >> 15)) * (value | 1u);
            value ^= value + (value ^ (value >> 7)) * (value | 0x3Du);
            return value ^ (value >> 14);
        }

        public int NextInt(int exclusiveMax)
        {
            return NextInt(0, exclusiveMax);
        }

        /// <summary>
        /// An empty or reversed range returns the minimum without drawing. Draws at or above
        /// acceptedLimit are redrawn so every value is equally likely; for size 10, acceptedLimit
        /// is 4294967290, so the top 5 values are rejected.
        /// </summary>
        public int NextInt(int minimumInclusive, int maximumExclusive)
        {
            if (maximumExclusive <= minimumInclusive)
            {
                return minimumInclusive;
            }

            // The subtraction is done in long to avoid overflow, so int.MinValue to int.MaxValue
            // gives size 4294967295.
            var size = unchecked((uint)((long)maximumExclusive - minimumInclusive));
            var acceptedLimit = uint.MaxValue - (uint.MaxValue % size);
            uint candidate;
            do
            {
                candidate = NextUInt();
            }
            while (candidate >= acceptedLimit);

            return minimumInclusive + unchecked((int)(candidate % size));
        }

        public float NextFloat()
        {
            // Uses the top 24 bits divided by 2^24, so the result is in [0, 1).
            return (NextUInt() >> 8) * (1.0f / 16777216.0f);
        }

        public double NextDouble()
        {
            var high = (ulong)(NextUInt() >> 6);
            var low = (ulong)(NextUInt() >> 5);
            // Joins 26 and 27 bits from two draws into 53 bits divided by 2^53, so the result is
            // in [0, 1).
            return ((high << 27) + low) * (1.0 / 9007199254740992.0);
        }

        /// <summary>
        /// Returns -1 for a null or empty list.
        /// </summary>
        public int PickIndex<T>(IReadOnlyList<T> values)
        {
            if (values == null || values.Count == 0)
            {
                return -1;
            }

            return NextInt(values.Count);
        }

        public static int CombineSeed(int customerId, int cafeSeed)
        {
            return unchecked((int)Mix(
                Mix(unchecked((uint)customerId ^ 0x85EBCA6Bu)) ^
                unchecked((uint)cafeSeed) ^
                0xC2B2AE35u));
        }

        public static uint Hash(uint value)
        {
            return Mix(unchecked(value + SeedSalt));
        }

        public static uint Hash(int first, int second)
        {
            return Hash(unchecked((uint)CombineSeed(first, second)));
        }

        public static uint Hash(int first, int second, int third)
        {
            return Hash(Hash(first, second) ^ unchecked((uint)third));
        }

        public static float Jitter01(int seed, int ordinal)
        {
            return (Hash(seed, ordinal) >> 8) * (1.0f / 16777216.0f);
        }

        /// <summary>
        /// Xors each UTF-16 char into the hash and multiplies, then applies Mix; null and empty
        /// strings hash the same.
        /// </summary>
        public static int StableHash(string value)
        {
            const uint offset = 2166136261u;
            const uint prime = 16777619u;
            var result = offset;
            if (value != null)
            {
                for (var index = 0; index < value.Length; index++)
                {
                    result ^= value[index];
                    result *= prime;
                }
            }

            return unchecked((int)Mix(result));
        }

        /// <summary>
        /// Builds a new generator for each call, so the same customer, cafe seed and list size
        /// always pick the same index.
        /// </summary>
        public static T Pick<T>(IReadOnlyList<T> values, int customerId, int cafeSeed)
        {
            if (values == null || values.Count == 0)
            {
                return default;
            }

            var random = new CafeLogDeterministicRandom(customerId, cafeSeed);
            return values[random.NextInt(values.Count)];
        }

        private static uint Mix(uint value)
        {
            value ^= value >> 16;
            value *= 0x7FEB352Du;
            value ^= value >> 15;
            value *= 0x846CA68Bu;
            value ^= value >> 16;
            return value;
        }
    }
}
