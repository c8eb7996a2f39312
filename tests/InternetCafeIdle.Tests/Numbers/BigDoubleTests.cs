/*
 * Checks the mantissa-and-exponent number type. It covers normalisation, arithmetic across
 * exponents and past double's range, equality and hashing, ordering, rounding, powers and
 * logarithms, division by zero and clamping. It also checks that each of the three save forms
 * (string, save data and serialized struct) gives back an equal value.
 */
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using Xunit;

namespace InternetCafeIdle.Tests
{
    public class BigDoubleTests
    {
        /// <summary>
        /// Results are normalised to one leading digit: 6e299 + 6e299 = 12e299, stored as 1.2e300.
        /// The 1e380 term is twenty decades below 1e400 and leaves no trace at twelve places.
        /// Cancelling terms give mantissa 0 and exponent 0.
        /// </summary>
        [Theory]
        [InlineData(1.5, 400, 1.5, 400, 3, 400)]        // same exponent
        [InlineData(1, 400, 1, 399, 1.1, 400)]          // one decade apart
        [InlineData(1, 400, 1, 380, 1, 400)]            // too far apart to matter
        [InlineData(6, 299, 6, 299, 1.2, 300)]          // a sum leaving double's everyday range
        [InlineData(1, 400, -1, 400, 0, 0)]             // cancels to zero
        public void AdditionAlignsExponents(double am, long ae, double bm, long be, double sumM, long sumE)
        {
            BigDouble sum = new BigDouble(am, ae) + new BigDouble(bm, be);

            // Mantissas are compared to twelve decimal places, while exponents must match exactly.
            Assert.Equal(sumM, sum.Mantissa, 12);
            Assert.Equal(sumE, sum.Exponent);
        }

        [Fact]
        public void ProductsAndQuotientsCarryPastDoubleRange()
        {
            // 2e300 × 5e300 = 10e600, normalised to 1e601. Dividing by 1e590 leaves 1e11, which
            // fits a double again.
            BigDouble huge = new BigDouble(2, 300) * new BigDouble(5, 300);
            BigDouble back = huge / new BigDouble(1, 590);

            Assert.Equal(1d, huge.Mantissa, 12);
            Assert.Equal(601L, huge.Exponent);
            Assert.Equal(1e11, back.ToDouble(), 1);
        }

        [Fact]
        public void EverydayAmountsCalculateExactlyAsDoubles()
        {
            // Values inside double range must match plain double arithmetic bit for bit, including
            // 0.1 + 0.2 giving 0.30000000000000004.
            Assert.Equal(0.1 + 0.2, (new BigDouble(0.1) + 0.2).ToDouble());
            Assert.Equal(57.6 * 3.3, (new BigDouble(57.6) * 3.3).ToDouble());
            Assert.Equal(120d / 60d, BigDouble.Divide(120, 60).ToDouble());
        }

        /// <summary>
        /// 25 becomes 2.5e3 and 0.05 becomes 5e-2. 999.9999999999999 keeps mantissa
        /// 9.999999999999999 with exponent 2 rather than rounding up to 1e3.
        /// </summary>
        [Theory]
        [InlineData(25, 2, 2.5, 3)]
        [InlineData(0.05, 0, 5, -2)]
        [InlineData(-1234.5, 0, -1.2345, 3)]
        [InlineData(999.9999999999999, 0, 9.999999999999999, 2)]
        public void MantissaIsNormalisedToOneDigit(double mantissa, long exponent, double expectedMantissa, long expectedExponent)
        {
            BigDouble value = new BigDouble(mantissa, exponent);

            Assert.Equal(expectedMantissa, value.Mantissa, 12);
            Assert.Equal(expectedExponent, value.Exponent);
        }

        [Fact]
        public void EqualValuesAreEqualKeysWhateverTheirMake()
        {
            // 1.5e3 and 1500 must be equal and hash alike to find the same dictionary key. default
            // must equal Zero.
            var byPrice = new Dictionary<BigDouble, string> { [new BigDouble(1.5, 3)] = "a" };

            Assert.True(byPrice.ContainsKey(new BigDouble(1500)));
            Assert.True(new BigDouble(5.76, 1) == 57.6);
            Assert.Equal(BigDouble.Zero, default(BigDouble));
        }

        /// <summary>
        /// Sign decides before magnitude, so 1e-400 is larger than -1. Among negatives the larger
        /// magnitude is smaller: -1e400 &lt; -9e399. The last row compares 1e301 with 9e299, across
        /// double's range.
        /// </summary>
        [Theory]
        [InlineData(1, 400, 9, 399)]
        [InlineData(1, 0, 9, -1)]
        [InlineData(-9, 399, -1, 400)]
        [InlineData(1, -400, -1, 0)]
        [InlineData(1, 301, 9, 299)]
        public void ComparisonOrdersBySignThenMagnitude(double largerM, long largerE, double smallerM, long smallerE)
        {
            BigDouble larger = new BigDouble(largerM, largerE);
            BigDouble smaller = new BigDouble(smallerM, smallerE);

            Assert.True(larger > smaller);
            Assert.True(smaller < larger);
            Assert.Equal(larger, BigDouble.Max(larger, smaller));
            Assert.Equal(smaller, BigDouble.Min(larger, smaller));
        }

        /// <summary>
        /// Halves round away from zero (2.5 → 3, -2.5 → -3). Ceiling raises only fractions, so -2.5
        /// goes to -2 and 72 stays 72.
        /// </summary>
        [Theory]
        [InlineData(2.5, 3, 3)]
        [InlineData(-2.5, -3, -2)]
        [InlineData(57.6, 58, 58)]
        [InlineData(72, 72, 72)]
        public void RoundHalvesAwayFromZeroAndCeilingRisesOnlyForFractions(double value, double rounded, double ceiling)
        {
            Assert.Equal(rounded, BigDouble.Round(value).ToDouble());
            Assert.Equal(ceiling, BigDouble.Ceiling(value).ToDouble());
        }

        [Fact]
        public void PowersAndLogarithmsReachBeyondDouble()
        {
            Assert.Equal(1.15 * 1.15, BigDouble.Pow(1.15, 2).ToDouble(), 12);
            Assert.Equal(500L, BigDouble.Pow(10, 500).Exponent);
            // (1e100)^10.005 has log10 100 × 10.005 = 1000.5, a value no double can hold. 10^2.5
            // is about 316.227766.
            Assert.Equal(1000.5, BigDouble.Log10(BigDouble.Pow(new BigDouble(1, 100), 10.005)), 6);
            Assert.Equal(316.227766, BigDouble.Pow10(2.5).ToDouble(), 5);
        }

        [Fact]
        public void DivisionByZeroAndClampedDoublesStayFinite()
        {
            Assert.Equal(BigDouble.Zero, new BigDouble(5) / BigDouble.Zero);
            Assert.Equal(1d, new BigDouble(1, 500).ToDoubleClamped(0, 1));
            Assert.Equal(double.PositiveInfinity, new BigDouble(1, 500).ToDouble());
        }

        /// <summary>
        /// 0.30000000000000004 tests that the string form keeps full double precision, and the 400
        /// and -350 exponents test values outside double range.
        /// </summary>
        [Theory]
        [InlineData(57.6, 0)]
        [InlineData(0.30000000000000004, 0)]
        [InlineData(1.5, 400)]
        [InlineData(-2.25, -350)]
        [InlineData(0, 0)]
        public void SaveFormsGiveBackTheSameValue(double mantissa, long exponent)
        {
            BigDouble value = new BigDouble(mantissa, exponent);

            Assert.True(BigDouble.TryParseSaveString(value.ToSaveString(), out BigDouble parsed));
            Assert.Equal(value, parsed);
            Assert.Equal(value, BigDoubleSaveData.FromBigDouble(value).ToBigDouble());
            Assert.Equal(value, new BigDoubleSerialized(value).ToBigDouble());
        }

        [Theory]
        [InlineData("")]
        [InlineData("abc")]
        [InlineData("1.5e")]
        [InlineData("NaN")]
        public void MalformedSaveStringsAreRejected(string text)
        {
            // A rejected string also sets the out value to Zero.
            Assert.False(BigDouble.TryParseSaveString(text, out BigDouble value));
            Assert.Equal(BigDouble.Zero, value);
        }
    }
}
