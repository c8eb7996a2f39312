/*
 * Folds ints, ulongs, floats and bools into a running 64-bit hash a byte at a time, low byte
 * first: xor the byte in, then multiply by a fixed constant. Callers start from Seed and chain
 * calls, so the order of calls matters.
 */
namespace InternetCafeIdle
{
    public static class Liga98Hash
    {
        public const ulong Seed = 14695981039346656037UL;

        public static ulong Mix(ulong h, int value)
        {
            uint v = (uint)value;
            for (int i = 0; i < 4; i++)
            {
                h ^= v & 0xFFu;
                h *= 1099511628211UL;
                v >>= 8;
            }
            return h;
        }

        public static ulong Mix(ulong h, ulong value)
        {
            // The low 32 bits go in before the high 32.
            h = Mix(h, (int)(uint)value);
            return Mix(h, (int)(uint)(value >> 32));
        }

        public static ulong Mix(ulong h, float value)
        {
            RpmFloatBits bits = default(RpmFloatBits);
            bits.F = value;
            return Mix(h, bits.I);
        }

        public static ulong Mix(ulong h, bool value)
        {
            return Mix(h, value ? 1 : 0);
        }
    }
}
