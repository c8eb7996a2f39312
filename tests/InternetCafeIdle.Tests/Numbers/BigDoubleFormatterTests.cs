/*
 * Pins down the money, compact and exact texts of the big-number formatter under both notations.
 * Tests that pass a culture compare against literal en-US text. Tests that rely on the default
 * culture pass their expected text through Local. Every call is wrapped in Standard or
 * WithNotation, which set the shared notation and restore it.
 */
using System.Globalization;
using InternetCafeIdle.Numbers;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>
    /// The notation is global, so these tests run alone: no other test formats money while one
    /// of them has switched to Scientific.
    /// </summary>
    [CollectionDefinition(nameof(BigDoubleFormatterTests), DisableParallelization = true)]
    public class NumberNotationCollection
    {
    }

    /// <summary>
    /// Expected texts are written in en-US; Local() swaps in the separators of the culture the
    /// formatter reads at startup, so the tests pass under any regional settings.
    /// </summary>
    [Collection(nameof(BigDoubleFormatterTests))]
    public class BigDoubleFormatterTests
    {
        /// <summary>
        /// Passed explicitly where a test gives a culture, so those expected texts need no mapping;
        /// it is also Local's fallback.
        /// </summary>
        static readonly CultureInfo EnUs = CultureInfo.GetCultureInfo("en-US");

        /// <summary>
        /// Rounding to two places decides the suffix. 999.994 stays $999.99, but 999.996 rounds to
        /// 1000 and becomes $1K. 1234.5 gives 1.2345K, cut to $1.23K. Past the Dc suffix at 1e33,
        /// 2.5e36 falls back to exponent form. -0.001 rounds to zero and shows no minus sign.
        /// </summary>
        [Theory]
        [InlineData(0, "$0")]
        [InlineData(12.5, "$12.5")]
        [InlineData(999.994, "$999.99")]
        [InlineData(999.996, "$1K")]
        [InlineData(1234.5, "$1.23K")]
        [InlineData(999999, "$1M")]
        [InlineData(80.92e12, "$80.92T")]
        [InlineData(1.5e33, "$1.5Dc")]
        [InlineData(2.5e36, "$2.5e36")]
        [InlineData(-1500, "-$1.5K")]
        [InlineData(-0.001, "$0")]
        public void StandardMoneyUsesThousandSuffixes(double value, string expected)
        {
            Assert.Equal(expected, Standard(() => BigDoubleFormatter.FormatMoney(value, EnUs)));
        }

        /// <summary>
        /// Below one thousand the text stays plain. 9.996e5 has mantissa 9.996, which rounds to 10
        /// and carries into the exponent, giving $1e6.
        /// </summary>
        [Theory]
        [InlineData(999, "$999")]
        [InlineData(1234.5, "$1.23e3")]
        [InlineData(9.996e5, "$1e6")]
        [InlineData(-4.2e7, "-$4.2e7")]
        public void ScientificMoneyShowsMantissaAndExponentFromOneThousand(double value, string expected)
        {
            Assert.Equal(expected, WithNotation(NumberNotation.Scientific, () => BigDoubleFormatter.FormatMoney(value, EnUs)));
        }

        [Fact]
        public void MoneyBeyondDoubleKeepsItsExponent()
        {
            // No culture is passed, so the default culture's separators apply and the expected
            // text goes through Local.
            Assert.Equal(Local("$1.5e400"), Standard(() => BigDoubleFormatter.FormatMoney(new BigDouble(1.5, 400))));
        }

        [Fact]
        public void MoneyFollowsTheGivenCulture()
        {
            // de-DE swaps the decimal point for a comma, so 1.5K reads 1,5K.
            Assert.Equal("$1,5K", Standard(() => BigDoubleFormatter.FormatMoney(1500, CultureInfo.GetCultureInfo("de-DE"))));
        }

        /// <summary>
        /// Costs round up where FormatMoney rounds to nearest. 57.6 becomes $58, and 1234.5
        /// (1.2345K) becomes $1.24K rather than $1.23K. Whole values such as 72 and 1200 keep their
        /// text.
        /// </summary>
        [Theory]
        [InlineData(57.6, "$58")]
        [InlineData(72, "$72")]
        [InlineData(1234.5, "$1.24K")]
        [InlineData(1200, "$1.2K")]
        public void CostsRoundUp(double value, string expected)
        {
            Assert.Equal(Local(expected), Standard(() => BigDoubleFormatter.FormatMoneyCost(value)));
        }

        /// <summary>
        /// Trailing zeros are kept up to the decimals asked for. With zero decimals, 1500 is 1.5K
        /// and rounds to $2K.
        /// </summary>
        [Theory]
        [InlineData(12.5, 2, "$12.50")]
        [InlineData(12.24e6, 3, "$12.240M")]
        [InlineData(1500, 0, "$2K")]
        public void FixedMoneyPadsItsDecimals(double value, int decimals, string expected)
        {
            Assert.Equal(Local(expected), Standard(() => BigDoubleFormatter.FormatMoneyFixed(value, decimals)));
        }

        /// <summary>
        /// Exact digits are grouped with the separator given. 2e15 is shown with a suffix instead.
        /// </summary>
        [Theory]
        [InlineData(1234567, 0, "$1,234,567")]
        [InlineData(1234.5, 2, "$1,234.50")]
        [InlineData(-250, 0, "-$250")]
        [InlineData(2e15, 0, "$2Qa")]
        public void FullBalanceGroupsExactDigitsUpToDoublePrecision(double value, int decimals, string expected)
        {
            Assert.Equal(Local(expected), Standard(() => BigDoubleFormatter.FormatMoneyFullBalance(value, decimals, ",")));
        }

        /// <summary>
        /// Standard needs a Func&lt;string&gt;, so the block returns an empty string and the checks
        /// run inside it. Zero gets no sign, while positives get a plus.
        /// </summary>
        [Fact]
        public void RatesBalancesAndSignsWrapTheMoneyText()
        {
            Standard(() =>
            {
                Assert.Equal(Local("$1.5K/s"), BigDoubleFormatter.FormatMoneyPerSecond(1500));
                Assert.Equal(Local("$0.5/click"), BigDoubleFormatter.FormatMoneyPerClick(0.5));
                Assert.Equal(Local("$7.00"), BigDoubleFormatter.FormatMoneyBalance(7));
                Assert.Equal("+$518/s", BigDoubleFormatter.FormatSignedMoneyPerSecond(518));
                Assert.Equal("-$3/s", BigDoubleFormatter.FormatSignedMoneyPerSecond(-3));
                Assert.Equal("$0/s", BigDoubleFormatter.FormatSignedMoneyPerSecond(0));
                Assert.Equal("+$5", BigDoubleFormatter.FormatSignedMoney(5));
                return string.Empty;
            });
        }

        [Fact]
        public void CompactHasNoCurrencyAndExactKeepsEveryDigit()
        {
            Standard(() =>
            {
                Assert.Equal(Local("12.35K"), BigDoubleFormatter.FormatCompact(12345, 2));
                // Compared without Local, so exact text keeps a period under any culture.
                Assert.Equal("1234567.891", BigDoubleFormatter.FormatExact(1234567.891));
                Assert.Equal("1.5e400", BigDoubleFormatter.FormatExact(new BigDouble(1.5, 400)));
                return string.Empty;
            });
        }

        static string Standard(System.Func<string> format)
        {
            return WithNotation(NumberNotation.Standard, format);
        }

        /// <summary>The notation is global, so each test sets it and puts the old one back.</summary>
        static string WithNotation(NumberNotation notation, System.Func<string> format)
        {
            NumberNotation previous = BigDoubleFormatter.CurrentNumberNotation;
            BigDoubleFormatter.CurrentNumberNotation = notation;
            try
            {
                return format();
            }
            finally
            {
                // Runs even when an assert inside format throws, so a failing test cannot leave
                // Scientific set for others.
                BigDoubleFormatter.CurrentNumberNotation = previous;
            }
        }

        /// <summary>Maps en-US separators to those of the culture the formatter uses by default.</summary>
        static string Local(string enUs)
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Invariant and neutral cultures are mapped to en-US before their separators are read.
            if (Equals(culture, CultureInfo.InvariantCulture) || culture.IsNeutralCulture)
            {
                culture = EnUs;
            }

            NumberFormatInfo format = culture.NumberFormat;
            // Commas go to a placeholder first, so they are not swapped again with the periods.
            // Under de-DE, $1,234.50 becomes $1.234,50.
            return enUs.Replace(",", "\u0001").Replace(".", format.NumberDecimalSeparator).Replace("\u0001", format.NumberGroupSeparator);
        }
    }
}
