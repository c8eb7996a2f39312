using System;
using System.Globalization;

namespace InternetCafeIdle.Numbers
{
    /// <summary>
    /// A number beyond the range of double: a mantissa and a base-10 exponent. Non-zero values keep
    /// the mantissa's magnitude in [1, 10), so 1,500 is 1.5e3 and -0.25 is -2.5e-1. Zero is
    /// (0, 0), which is also default(BigDouble).
    /// </summary>
    [Serializable]
    public struct BigDouble : IComparable<BigDouble>, IEquatable<BigDouble>
    {
        /// <summary>
        /// Operands further apart than this many decades cannot change each other in a sum, so
        /// the smaller one is dropped.
        /// </summary>
        const long MaxSignificantDecades = 17;

        /// <summary>
        /// Values whose exponent stays within this range are computed as plain doubles, so sums
        /// and products of everyday amounts give exactly what double arithmetic gives.
        /// </summary>
        const long DoubleSafeExponent = 300;

        /// <summary>Exact powers of ten: double holds every one of them up to 1e22.</summary>
        static readonly double[] PowersOfTen =
        {
            1e0, 1e1, 1e2, 1e3, 1e4, 1e5, 1e6, 1e7, 1e8, 1e9, 1e10, 1e11,
            1e12, 1e13, 1e14, 1e15, 1e16, 1e17, 1e18, 1e19, 1e20, 1e21, 1e22,
        };

        public static readonly BigDouble Zero = new BigDouble(0d);
        public static readonly BigDouble One = new BigDouble(1d);

        // Field names match BigDoubleSaveData, so a reflective serializer writes the same shape.
        double mantissa;
        long exponent;

        public BigDouble(double value)
        {
            mantissa = 0d;
            exponent = 0L;
            // NaN and infinities cannot be held; they read as zero, as the save checks expect a
            // finite mantissa.
            if (value == 0d || double.IsNaN(value) || double.IsInfinity(value))
            {
                return;
            }

            long e = (long)Math.Floor(Math.Log10(Math.Abs(value)));
            double m = ScaleByPowerOfTen(value, -e);
            Normalize(ref m, ref e);
            // Nudges the mantissa by one unit in the last place when that makes ToDouble give back
            // exactly the value given, so 57.6 stays 57.6 and not 57.599999999999994.
            if (ScaleByPowerOfTen(m, e) != value)
            {
                double up = Math.BitIncrement(m);
                double down = Math.BitDecrement(m);
                if (ScaleByPowerOfTen(up, e) == value && Math.Abs(up) < 10d)
                {
                    m = up;
                }
                else if (ScaleByPowerOfTen(down, e) == value && Math.Abs(down) >= 1d)
                {
                    m = down;
                }
            }

            mantissa = m;
            exponent = e;
        }

        /// <summary>The value mantissa × 10^exponent; any mantissa is normalised, e.g. (25, 2) is 2.5e3.</summary>
        public BigDouble(double mantissa, long exponent)
        {
            this.mantissa = 0d;
            this.exponent = 0L;
            if (mantissa == 0d || double.IsNaN(mantissa) || double.IsInfinity(mantissa))
            {
                return;
            }

            // Folds the mantissa's own decades into the exponent first.
            long shift = (long)Math.Floor(Math.Log10(Math.Abs(mantissa)));
            double m = ScaleByPowerOfTen(mantissa, -shift);
            long e = exponent + shift;
            Normalize(ref m, ref e);
            this.mantissa = m;
            this.exponent = e;
        }

        public double Mantissa
        {
            get { return mantissa; }
        }

        public long Exponent
        {
            get { return exponent; }
        }

        public bool IsZero
        {
            get { return mantissa == 0d; }
        }

        public static implicit operator BigDouble(double value)
        {
            return new BigDouble(value);
        }

        public static explicit operator double(BigDouble value)
        {
            return value.ToDouble();
        }

        public static explicit operator float(BigDouble value)
        {
            return (float)value.ToDouble();
        }

        /// <summary>Beyond double's range this gives ±infinity, and below it 0.</summary>
        public double ToDouble()
        {
            if (mantissa == 0d)
            {
                return 0d;
            }

            if (exponent > 308)
            {
                return mantissa > 0d ? double.PositiveInfinity : double.NegativeInfinity;
            }

            if (exponent < -324)
            {
                return 0d;
            }

            return ScaleByPowerOfTen(mantissa, exponent);
        }

        /// <summary>
        /// The value as a double within [min, max]. Huge values give max without overflowing, so
        /// the result is always finite.
        /// </summary>
        public double ToDoubleClamped(double min, double max)
        {
            double value = ToDouble();
            if (value < min)
            {
                return min;
            }

            return value > max ? max : value;
        }

        public static BigDouble Abs(BigDouble value)
        {
            return value.mantissa < 0d ? -value : value;
        }

        public static BigDouble Max(BigDouble a, BigDouble b)
        {
            return a < b ? b : a;
        }

        public static BigDouble Min(BigDouble a, BigDouble b)
        {
            return a > b ? b : a;
        }

        public static BigDouble Multiply(BigDouble a, BigDouble b)
        {
            return a * b;
        }

        public static BigDouble Divide(BigDouble a, BigDouble b)
        {
            return a / b;
        }

        /// <summary>
        /// Base to a power. Results that fit a double are computed as doubles, so 1.15^2 gives
        /// the same 1.3225 that Math.Pow gives; larger ones go through logarithms.
        /// </summary>
        public static BigDouble Pow(BigDouble value, double power)
        {
            if (power == 0d)
            {
                return One;
            }

            if (value.mantissa == 0d)
            {
                return Zero;
            }

            if (IsDoubleSafe(value))
            {
                double direct = Math.Pow(value.ToDouble(), power);
                if (direct != 0d && !double.IsInfinity(direct) && Math.Abs(Math.Log10(Math.Abs(direct))) < DoubleSafeExponent)
                {
                    return new BigDouble(direct);
                }
            }

            // |value|^power = 10^(power × log10|value|); the sign follows for whole powers only.
            double log = power * (value.exponent + Math.Log10(Math.Abs(value.mantissa)));
            BigDouble result = Pow10(log);
            bool negative = value.mantissa < 0d && Math.Abs(power % 2d) == 1d;
            return negative ? -result : result;
        }

        /// <summary>10 to a power that need not be whole: Pow10(2.5) is about 316.23.</summary>
        public static BigDouble Pow10(double power)
        {
            if (double.IsNaN(power) || double.IsInfinity(power))
            {
                return Zero;
            }

            double whole = Math.Floor(power);
            return new BigDouble(Math.Pow(10d, power - whole), (long)whole);
        }

        /// <summary>log10 of the value: 3 for 1,000, -infinity for zero and NaN below zero, as Math.Log10.</summary>
        public static double Log10(BigDouble value)
        {
            if (value.mantissa <= 0d)
            {
                return Math.Log10(value.mantissa);
            }

            return value.exponent + Math.Log10(value.mantissa);
        }

        /// <summary>Nearest whole number; halves round away from zero, so 2.5 gives 3 and -2.5 gives -3.</summary>
        public static BigDouble Round(BigDouble value)
        {
            return ToWhole(value, v => Math.Round(v, MidpointRounding.AwayFromZero));
        }

        public static BigDouble Ceiling(BigDouble value)
        {
            return ToWhole(value, Math.Ceiling);
        }

        /// <summary>
        /// Text that TryParseSaveString reads back to the same value under any culture, e.g.
        /// "1.5e3" for 1,500 and "0e0" for zero.
        /// </summary>
        public string ToSaveString()
        {
            return mantissa.ToString("R", CultureInfo.InvariantCulture) + "e" + exponent.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads "mantissa e exponent" text; a plain number such as "1500" reads too. Empty,
        /// malformed, NaN or infinite text gives false and zero.
        /// </summary>
        public static bool TryParseSaveString(string text, out BigDouble value)
        {
            value = Zero;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            int split = text.LastIndexOfAny(new[] { 'e', 'E' });
            string mantissaText = split < 0 ? text : text.Substring(0, split);
            long parsedExponent = 0L;
            if (split >= 0 && !long.TryParse(text.Substring(split + 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out parsedExponent))
            {
                return false;
            }

            if (!double.TryParse(mantissaText, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedMantissa)
                || double.IsNaN(parsedMantissa)
                || double.IsInfinity(parsedMantissa))
            {
                return false;
            }

            value = new BigDouble(parsedMantissa, parsedExponent);
            return true;
        }

        public int CompareTo(BigDouble other)
        {
            // Within double's range the doubles decide, so two values that read back as the same
            // double are equal even if their mantissas differ in the last place.
            if (IsDoubleSafe(this) && IsDoubleSafe(other))
            {
                return ToDouble().CompareTo(other.ToDouble());
            }

            int sign = Math.Sign(mantissa);
            int otherSign = Math.Sign(other.mantissa);
            if (sign != otherSign)
            {
                return sign.CompareTo(otherSign);
            }

            if (exponent == other.exponent)
            {
                return mantissa.CompareTo(other.mantissa);
            }

            // Same sign, different exponent: the larger exponent is the larger magnitude, which
            // is the smaller value for negatives.
            int byExponent = exponent.CompareTo(other.exponent);
            return sign > 0 ? byExponent : -byExponent;
        }

        public bool Equals(BigDouble other)
        {
            return CompareTo(other) == 0;
        }

        public override bool Equals(object obj)
        {
            return obj is BigDouble other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Equal values must hash alike, so values in double's range hash as their double.
            return IsDoubleSafe(this) ? ToDouble().GetHashCode() : HashCode.Combine(mantissa, exponent);
        }

        public static BigDouble operator -(BigDouble value)
        {
            BigDouble negated = value;
            negated.mantissa = value.mantissa == 0d ? 0d : -value.mantissa;
            return negated;
        }

        public static BigDouble operator +(BigDouble a, BigDouble b)
        {
            if (a.mantissa == 0d)
            {
                return b;
            }

            if (b.mantissa == 0d)
            {
                return a;
            }

            if (IsDoubleSafe(a) && IsDoubleSafe(b))
            {
                return new BigDouble(a.ToDouble() + b.ToDouble());
            }

            BigDouble larger = a.exponent >= b.exponent ? a : b;
            BigDouble smaller = a.exponent >= b.exponent ? b : a;
            long gap = larger.exponent - smaller.exponent;
            if (gap > MaxSignificantDecades)
            {
                return larger;
            }

            return new BigDouble(larger.mantissa + ScaleByPowerOfTen(smaller.mantissa, -gap), larger.exponent);
        }

        public static BigDouble operator -(BigDouble a, BigDouble b)
        {
            return a + -b;
        }

        public static BigDouble operator *(BigDouble a, BigDouble b)
        {
            if (a.mantissa == 0d || b.mantissa == 0d)
            {
                return Zero;
            }

            if (IsDoubleSafe(a) && IsDoubleSafe(b) && Math.Abs(a.exponent + b.exponent) < DoubleSafeExponent)
            {
                return new BigDouble(a.ToDouble() * b.ToDouble());
            }

            return new BigDouble(a.mantissa * b.mantissa, a.exponent + b.exponent);
        }

        /// <summary>Dividing by zero gives zero rather than an infinity the struct cannot hold.</summary>
        public static BigDouble operator /(BigDouble a, BigDouble b)
        {
            if (a.mantissa == 0d || b.mantissa == 0d)
            {
                return Zero;
            }

            if (IsDoubleSafe(a) && IsDoubleSafe(b) && Math.Abs(a.exponent - b.exponent) < DoubleSafeExponent)
            {
                return new BigDouble(a.ToDouble() / b.ToDouble());
            }

            return new BigDouble(a.mantissa / b.mantissa, a.exponent - b.exponent);
        }

        public static bool operator ==(BigDouble a, BigDouble b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(BigDouble a, BigDouble b)
        {
            return !a.Equals(b);
        }

        public static bool operator <(BigDouble a, BigDouble b)
        {
            return a.CompareTo(b) < 0;
        }

        public static bool operator >(BigDouble a, BigDouble b)
        {
            return a.CompareTo(b) > 0;
        }

        public static bool operator <=(BigDouble a, BigDouble b)
        {
            return a.CompareTo(b) <= 0;
        }

        public static bool operator >=(BigDouble a, BigDouble b)
        {
            return a.CompareTo(b) >= 0;
        }

        static bool IsDoubleSafe(BigDouble value)
        {
            return Math.Abs(value.exponent) < DoubleSafeExponent;
        }

        /// <summary>
        /// Applies a whole-number rounding. From 1e16 on every double is already whole, so those
        /// values are returned unchanged.
        /// </summary>
        static BigDouble ToWhole(BigDouble value, Func<double, double> round)
        {
            if (value.mantissa == 0d || value.exponent >= 16)
            {
                return value;
            }

            return new BigDouble(round(value.ToDouble()));
        }

        /// <summary>
        /// value × 10^power, multiplying or dividing by an exact power of ten where one exists,
        /// so the result is correctly rounded (1.2345 × 10^3 is 1234.5 exactly).
        /// </summary>
        static double ScaleByPowerOfTen(double value, long power)
        {
            while (power > 22)
            {
                value *= PowersOfTen[22];
                power -= 22;
            }

            while (power < -22)
            {
                value /= PowersOfTen[22];
                power += 22;
            }

            return power >= 0 ? value * PowersOfTen[power] : value / PowersOfTen[-power];
        }

        /// <summary>Brings a mantissa that rounding left at 10 or just under 1 back into [1, 10).</summary>
        static void Normalize(ref double m, ref long e)
        {
            if (Math.Abs(m) >= 10d)
            {
                m /= 10d;
                e++;
            }
            else if (Math.Abs(m) < 1d)
            {
                m *= 10d;
                e--;
            }
        }
    }
}
