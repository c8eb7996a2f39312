using System;

namespace InternetCafeIdle.Numbers
{
    /// <summary>
    /// The save-file form of a BigDouble: its mantissa and base-10 exponent as plain fields. A new
    /// instance reads as zero.
    /// </summary>
    [Serializable]
    public class BigDoubleSaveData
    {
        public double mantissa;
        public long exponent;

        public static BigDoubleSaveData FromBigDouble(BigDouble value)
        {
            return new BigDoubleSaveData { mantissa = value.Mantissa, exponent = value.Exponent };
        }

        /// <summary>A hand-edited or damaged mantissa is normalised; NaN or infinity reads as zero.</summary>
        public BigDouble ToBigDouble()
        {
            return new BigDouble(mantissa, exponent);
        }
    }
}
