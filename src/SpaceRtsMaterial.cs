namespace InternetCafeIdle
{
    /// <summary>
    /// How a face is shaded: a palette ramp, a step offset along it, and flags.
    /// </summary>
    public struct SpaceRtsMaterial
    {
        /// <summary>Snapped to the nearer ramp step, never dithered.</summary>
        public const byte NoDither = 2;
        /// <summary>Drawn from both sides, as a thin sheet.</summary>
        public const byte TwoSided = 4;

        public int Ramp;
        public int Offset;
        public byte Flags;

        public SpaceRtsMaterial(int ramp, int offset, byte flags)
        {
            Ramp = ramp;
            Offset = offset;
            Flags = flags;
        }

        /// <summary>
        /// Unlit (flag 1): a fixed step near the bright end of the ramp, whatever the light.
        /// </summary>
        public static SpaceRtsMaterial Emissive(int ramp, int offset)
        {
            return new SpaceRtsMaterial(ramp, offset, 1);
        }

        public SpaceRtsMaterial Shifted(int steps)
        {
            return new SpaceRtsMaterial(Ramp, Offset + steps, Flags);
        }
    }
}
