using System;

namespace InternetCafeIdle.Numbers
{
    /// <summary>
    /// The save-file form of a BigDouble, the amount mantissa × 10^exponent as plain fields. A new
    /// instance reads as zero.
    /// </summary>
    [Serializable]
    public class BigDoubleSaveData
    {
        public double mantissa;
        public long exponent;

        public static BigDoubleSaveData FromBigDouble(BigDouble value)
        {
            // Within double's range the double itself is stored with exponent 0, so a load gives
            // back the very same amount; beyond it, the normalised pair.
            return value.IsDoubleForm
                ? new BigDoubleSaveData { mantissa = value.ToDouble(), exponent = 0L }
                : new BigDoubleSaveData { mantissa = value.Mantissa, exponent = value.Exponent };
        }

        /// <summary>A hand-edited or damaged mantissa is normalised; NaN or infinity reads as zero.</summary>
        public BigDouble ToBigDouble()
        {
            return new BigDouble(mantissa, exponent);
        }
    }
}
