using System;
using System.Globalization;

namespace InternetCafeIdle.Numbers
{
    /// <summary>
    /// A number beyond the range of double: a mantissa and a base-10 exponent. Between 1e-300 and
    /// 1e300 (and at zero) the value is held as the double itself, with exponent 0, so everyday
    /// amounts add, multiply and compare exactly as doubles do; beyond that the mantissa is kept
    /// in [1, 10), so 1.5e400 is (1.5, 400). Mantissa and Exponent always report the normalised
    /// pair: 1,500 gives 1.5 and 3. default(BigDouble) is zero.
    /// </summary>
    [Serializable]
    public struct BigDouble : IComparable<BigDouble>, IEquatable<BigDouble>
    {
        /// <summary>Magnitudes from 10^300 on (and below 10^-300) leave the double form.</summary>
        const long DoubleFormExponent = 300;

        /// <summary>
        /// Operands further apart than this many decades cannot change each other in a sum, so
        /// the smaller one is dropped.
        /// </summary>
        const long MaxSignificantDecades = 17;

        /// <summary>Exact powers of ten: double holds every one of them up to 1e22.</summary>
        static readonly double[] PowersOfTen =
        {
            1e0, 1e1, 1e2, 1e3, 1e4, 1e5, 1e6, 1e7, 1e8, 1e9, 1e10, 1e11,
            1e12, 1e13, 1e14, 1e15, 1e16, 1e17, 1e18, 1e19, 1e20, 1e21, 1e22,
        };

        public static readonly BigDouble Zero = new BigDouble(0d);
        public static readonly BigDouble One = new BigDouble(1d);

        // In the double form exponent is 0 and mantissa is the whole value; otherwise
        // |exponent| >= 300 and mantissa is normalised.
        double mantissa;
        long exponent;

        /// <summary>NaN and infinities cannot be held; they read as zero.</summary>
        public BigDouble(double value)
        {
            this = FromParts(value, 0L);
        }

        /// <summary>
        /// The value mantissa × 10^exponent; the pair need not be normalised, so (25, 2) is 2,500
        /// and (57.6, 0) is 57.6. Within double's range the pair is read as the decimal it spells,
        /// so (5.76, 1) is exactly the double 57.6 too.
        /// </summary>
        public BigDouble(double mantissa, long exponent)
        {
            this = FromParts(mantissa, exponent);
        }

        public double Mantissa
        {
            get
            {
                SplitExact(out double m, out long e);
                return m;
            }
        }

        public long Exponent
        {
            get
            {
                SplitExact(out double m, out long e);
                return e;
            }
        }

        public bool IsZero
        {
            get { return mantissa == 0d; }
        }

        /// <summary>True within 1e-300..1e300 and at zero, where the value is the double itself.</summary>
        internal bool IsDoubleForm
        {
            get { return exponent == 0L; }
        }

        public static implicit operator BigDouble(double value)
        {
            return new BigDouble(value);
        }

        /// <summary>Beyond double's range this gives ±infinity, and below it 0.</summary>
        public double ToDouble()
        {
            if (exponent == 0L)
            {
                return mantissa;
            }

            if (exponent > 400L)
            {
                return mantissa > 0d ? double.PositiveInfinity : double.NegativeInfinity;
            }

            return exponent < -400L ? 0d : ScaleByPowerOfTen(mantissa, exponent);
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
        /// Base to a power. Results that fit a double come from Math.Pow, so 1.15^2 is the same
        /// double there as here; larger ones go through logarithms. A negative base keeps its sign
        /// for odd whole powers only.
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

            if (value.exponent == 0L)
            {
                double direct = Math.Pow(value.mantissa, power);
                if (double.IsFinite(direct) && direct != 0d)
                {
                    return FromParts(direct, 0L);
                }
            }

            // |value|^power = 10^(power × log10|value|).
            BigDouble result = Pow10(power * Log10(Abs(value)));
            bool negative = value.mantissa < 0d && Math.Abs(power % 2d) == 1d;
            return negative ? -result : result;
        }

        /// <summary>10 to a power that need not be whole: Pow10(2.5) is about 316.23.</summary>
        public static BigDouble Pow10(double power)
        {
            if (!double.IsFinite(power))
            {
                return Zero;
            }

            double whole = Math.Floor(power);
            return FromParts(Math.Pow(10d, power - whole), (long)whole);
        }

        /// <summary>log10 of the value: 3 for 1,000; -infinity for zero and NaN below zero, as Math.Log10.</summary>
        public static double Log10(BigDouble value)
        {
            if (value.exponent == 0L || value.mantissa <= 0d)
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
        /// Culture-invariant text that TryParseSaveString reads back to the very same value: the
        /// double's round-trip digits within double's range ("57.6", "1E+20"), else mantissa and
        /// exponent ("1.5e400").
        /// </summary>
        public string ToSaveString()
        {
            if (IsDoubleForm)
            {
                return mantissa.ToString("R", CultureInfo.InvariantCulture);
            }

            return mantissa.ToString("R", CultureInfo.InvariantCulture) + "e" + exponent.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads a plain number ("1500", "1E+20") or "mantissa e exponent" beyond double's range
        /// ("1.5e400"). Empty, malformed, NaN or infinite text gives false and zero.
        /// </summary>
        public static bool TryParseSaveString(string text, out BigDouble value)
        {
            value = Zero;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            int split = text.LastIndexOfAny(new[] { 'e', 'E' });
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double whole) && double.IsFinite(whole))
            {
                // Text beyond the double form, such as "1.5e-400" (read as 0) or "2e305", goes
                // through the pair below so no digit is lost.
                BigDouble parsed = new BigDouble(whole);
                if (parsed.IsDoubleForm && (whole != 0d || split < 0))
                {
                    value = parsed;
                    return true;
                }
            }

            // Beyond double's range: split at the exponent mark and keep both parts.
            if (split <= 0
                || !double.TryParse(text.Substring(0, split), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedMantissa)
                || !double.IsFinite(parsedMantissa)
                || !long.TryParse(text.Substring(split + 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long parsedExponent))
            {
                return false;
            }

            value = new BigDouble(parsedMantissa, parsedExponent);
            return true;
        }

        public int CompareTo(BigDouble other)
        {
            if (exponent == 0L && other.exponent == 0L)
            {
                return mantissa.CompareTo(other.mantissa);
            }

            int sign = Math.Sign(mantissa);
            int otherSign = Math.Sign(other.mantissa);
            if (sign != otherSign)
            {
                return sign.CompareTo(otherSign);
            }

            SplitFast(this, out double m, out long e);
            SplitFast(other, out double otherM, out long otherE);
            if (e == otherE)
            {
                return m.CompareTo(otherM);
            }

            // Same sign, different exponent: the larger exponent is the larger magnitude, which
            // is the smaller value for negatives.
            int byExponent = e.CompareTo(otherE);
            return sign > 0 ? byExponent : -byExponent;
        }

        /// <summary>Each value has one form (double or normalised pair), so equal values have equal fields.</summary>
        public bool Equals(BigDouble other)
        {
            return mantissa == other.mantissa && exponent == other.exponent;
        }

        public override bool Equals(object obj)
        {
            return obj is BigDouble other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(mantissa, exponent);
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

            if (a.exponent == 0L && b.exponent == 0L)
            {
                // Both below 1e300, so the sum stays finite.
                return FromParts(a.mantissa + b.mantissa, 0L);
            }

            SplitFast(a, out double aM, out long aE);
            SplitFast(b, out double bM, out long bE);
            if (aE - bE > MaxSignificantDecades)
            {
                return a;
            }

            if (bE - aE > MaxSignificantDecades)
            {
                return b;
            }

            long top = Math.Max(aE, bE);
            return FromParts(ScaleByPowerOfTen(aM, aE - top) + ScaleByPowerOfTen(bM, bE - top), top);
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

            if (a.exponent == 0L && b.exponent == 0L)
            {
                double product = a.mantissa * b.mantissa;
                // Overflow and underflow fall through to the mantissa-exponent path.
                if (double.IsFinite(product) && product != 0d)
                {
                    return FromParts(product, 0L);
                }
            }

            SplitFast(a, out double aM, out long aE);
            SplitFast(b, out double bM, out long bE);
            return FromParts(aM * bM, aE + bE);
        }

        /// <summary>Dividing by zero gives zero rather than an infinity the struct cannot hold.</summary>
        public static BigDouble operator /(BigDouble a, BigDouble b)
        {
            if (a.mantissa == 0d || b.mantissa == 0d)
            {
                return Zero;
            }

            if (a.exponent == 0L && b.exponent == 0L)
            {
                double quotient = a.mantissa / b.mantissa;
                if (double.IsFinite(quotient) && quotient != 0d)
                {
                    return FromParts(quotient, 0L);
                }
            }

            SplitFast(a, out double aM, out long aE);
            SplitFast(b, out double bM, out long bE);
            return FromParts(aM / bM, aE - bE);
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

        /// <summary>
        /// Builds the one form of mantissa × 10^exponent. A pair that lands in the double form is
        /// read as the decimal it spells, so (5.76, 1) gives 57.6 and not 57.599999999999994.
        /// </summary>
        static BigDouble FromParts(double m, long e)
        {
            BigDouble result = default(BigDouble);
            if (m == 0d || !double.IsFinite(m))
            {
                return result;
            }

            long shift = (long)Math.Floor(Math.Log10(Math.Abs(m)));
            long normalExponent = e + shift;
            if (normalExponent > -DoubleFormExponent - 2 && normalExponent < DoubleFormExponent + 2)
            {
                double whole = e == 0L ? m : ParseDecimal(m, e);
                double size = Math.Abs(whole);
                if (size < 1e300 && size >= 1e-300)
                {
                    result.mantissa = whole;
                    return result;
                }
            }

            double normal = ScaleByPowerOfTen(m, -shift);
            // Log10 can land a hair off at a power of ten, leaving 10 or just under 1.
            if (Math.Abs(normal) >= 10d)
            {
                normal /= 10d;
                normalExponent++;
            }
            else if (Math.Abs(normal) < 1d)
            {
                normal *= 10d;
                normalExponent--;
            }

            result.mantissa = normal;
            result.exponent = normalExponent;
            return result;
        }

        /// <summary>Reads m × 10^e as the decimal its shortest digits spell.</summary>
        static double ParseDecimal(double m, long e)
        {
            string digits = m.ToString("R", CultureInfo.InvariantCulture);
            // Round-trip text may carry its own exponent, as in "1.5E-05".
            int split = digits.IndexOf('E');
            if (split >= 0)
            {
                e += long.Parse(digits.Substring(split + 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
                digits = digits.Substring(0, split);
            }

            return double.Parse(digits + "E" + e.ToString(CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>Normalised pair for arithmetic; the double form's last digit may be off.</summary>
        static void SplitFast(BigDouble value, out double m, out long e)
        {
            if (value.exponent != 0L || value.mantissa == 0d)
            {
                m = value.mantissa;
                e = value.exponent;
                return;
            }

            e = (long)Math.Floor(Math.Log10(Math.Abs(value.mantissa)));
            m = ScaleByPowerOfTen(value.mantissa, -e);
        }

        /// <summary>Normalised pair from the double's decimal digits, so 1,000 gives exactly 1 and 3.</summary>
        void SplitExact(out double m, out long e)
        {
            if (exponent != 0L || mantissa == 0d)
            {
                m = mantissa;
                e = exponent;
                return;
            }

            // "E16" prints 17 significant digits with the decimal exponent, e.g. 57.6 gives
            // "5.7600000000000001E+001".
            string text = mantissa.ToString("E16", CultureInfo.InvariantCulture);
            int split = text.IndexOf('E');
            m = double.Parse(text.Substring(0, split), NumberStyles.Float, CultureInfo.InvariantCulture);
            e = long.Parse(text.Substring(split + 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Applies a whole-number rounding. Values of 1e300 and up are already whole, so they are
        /// returned unchanged.
        /// </summary>
        static BigDouble ToWhole(BigDouble value, Func<double, double> round)
        {
            if (value.exponent > 0L)
            {
                return value;
            }

            return FromParts(round(value.ToDouble()), 0L);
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
    }
}
