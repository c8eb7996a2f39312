using System;

namespace InternetCafeIdle
{
    public sealed class SystemCustomerRandomSource : ICustomerRandomSource
    {
        private readonly System.Random random;

        /// <summary>
        /// Instances created within the same tick share a seed. Use the seeded overload for
        /// reproducible rolls.
        /// </summary>
        public SystemCustomerRandomSource()
            : this(Environment.TickCount)
        {
        }

        public SystemCustomerRandomSource(int seed)
        {
            random = new System.Random(seed);
        }

        public int Range(int minInclusive, int maxExclusive)
        {
            // Like UnityEngine.Random.Range, an empty range gives its lower end.
            return maxExclusive <= minInclusive ? minInclusive : random.Next(minInclusive, maxExclusive);
        }

        public float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (float)random.NextDouble() * (maxInclusive - minInclusive);
        }
    }
}
