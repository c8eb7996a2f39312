using System;

namespace InternetCafeIdle.Numbers
{
    /// <summary>
    /// A BigDouble as config assets hold it: a mantissa and a base-10 exponent, so an authored
    /// price can go beyond double's range.
    /// </summary>
    [Serializable]
    public class BigDoubleSerialized
    {
        public double mantissa;
        public long exponent;

        public BigDoubleSerialized(BigDouble value)
        {
            Set(value);
        }

        public BigDoubleSerialized(double value)
            : this(new BigDouble(value))
        {
        }

        public static BigDoubleSerialized FromBigDouble(BigDouble value)
        {
            return new BigDoubleSerialized(value);
        }

        public BigDouble ToBigDouble()
        {
            return new BigDouble(mantissa, exponent);
        }

        public void Set(BigDouble value)
        {
            // As in BigDoubleSaveData: the double itself with exponent 0 while it fits.
            mantissa = value.IsDoubleForm ? value.ToDouble() : value.Mantissa;
            exponent = value.IsDoubleForm ? 0L : value.Exponent;
        }
    }
}
