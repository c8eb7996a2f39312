using System;
using System.Globalization;

namespace InternetCafeIdle.Numbers
{
    /// <summary>
    /// Money and number text for BigDouble values. Below 1,000 a value shows as it is; from 1,000
    /// on, Standard notation divides by thousands and adds a suffix ($1.5K, $80.92T) and
    /// Scientific notation shows mantissa and exponent ($1.5e3). Past the last suffix Standard
    /// falls back to the scientific form. Digits follow the player's regional settings (decimal
    /// and group separators); the suffixes and the "$" do not change with the culture.
    /// </summary>
    public static class BigDoubleFormatter
    {
        const string CurrencySymbol = "$";
        const int MoneyDecimals = 2;

        /// <summary>Index i stands for 1,000^i: K is 1e3, M 1e6, B 1e9, T 1e12 ... Dc 1e33.</summary>
        static readonly string[] Suffixes =
        {
            "", "K", "M", "B", "T", "Qa", "Qi", "Sx", "Sp", "Oc", "No", "Dc",
        };

        /// <summary>Set from the game settings; the formatters read it on every call.</summary>
        public static NumberNotation CurrentNumberNotation { get; set; } = NumberNotation.Standard;

        /// <summary>Up to two decimals, trailing zeros dropped: $12.5, $1.5K, $80.92T.</summary>
        public static string FormatMoney(BigDouble value, CultureInfo culture = null)
        {
            return WithCurrency(value, MoneyDecimals, false, false, culture);
        }

        /// <summary>
        /// Prices are rounded up, never down, so a shown price is never below what is charged:
        /// whole dollars under 1,000 ($57.60 shows $58) and the last shown digit above
        /// ($1,234.50 shows $1.24K).
        /// </summary>
        public static string FormatMoneyCost(BigDouble value)
        {
            return WithCurrency(value, value.Exponent < 3 ? 0 : MoneyDecimals, false, true, null);
        }

        public static string FormatMoneyPerSecond(BigDouble value)
        {
            return FormatMoney(value) + "/s";
        }

        public static string FormatMoneyPerClick(BigDouble value)
        {
            return FormatMoney(value) + "/click";
        }

        /// <summary>A plus sign before gains, a minus before losses, none on zero: +$5, -$1.5K, $0.</summary>
        public static string FormatSignedMoney(BigDouble value)
        {
            return SignPrefix(value) + FormatMoney(value);
        }

        /// <summary>The signed form per second: +$518/s, -$3/s, $0/s.</summary>
        public static string FormatSignedMoneyPerSecond(BigDouble value)
        {
            return FormatSignedMoney(value) + "/s";
        }

        /// <summary>A cash balance: always two decimals, $12.50 and $1.50K.</summary>
        public static string FormatMoneyBalance(BigDouble value)
        {
            return FormatMoneyFixed(value, MoneyDecimals);
        }

        /// <summary>Always exactly the given decimals, padded with zeros: 3 gives $12.240M.</summary>
        public static string FormatMoneyFixed(BigDouble value, int decimals)
        {
            return WithCurrency(value, Math.Max(0, decimals), true, false, null);
        }

        /// <summary>
        /// The exact amount with digit grouping and the given decimals: $1,234,567 or $1,234.50,
        /// in both notations. A culture without a group separator uses fallbackGroupSeparator.
        /// From 1e15 on, where doubles stop holding every whole number, the money format is used.
        /// </summary>
        public static string FormatMoneyFullBalance(BigDouble value, int decimals = 0, string fallbackGroupSeparator = null)
        {
            if (BigDouble.Abs(value).Exponent >= 15)
            {
                return FormatMoney(value);
            }

            double amount = value.ToDouble();
            string digits = RegionalFormat.FormatFixed(Math.Abs(amount), decimals, true, null, fallbackGroupSeparator);
            return (amount < 0d ? "-" : string.Empty) + CurrencySymbol + digits;
        }

        /// <summary>A plain number in the notation, without a currency sign: 1.5K, 12.25.</summary>
        public static string FormatCompact(BigDouble value, int decimals)
        {
            string digits = FormatScaled(value, Math.Max(0, decimals), false, false, null, out bool negative);
            return (negative ? "-" : string.Empty) + digits;
        }

        /// <summary>
        /// Every digit a double holds, culture-invariant and ungrouped, for logs: 1234.5 or, past
        /// double's range, the save form 1.5e400.
        /// </summary>
        public static string FormatExact(BigDouble value)
        {
            double amount = value.ToDouble();
            if (double.IsInfinity(amount))
            {
                return value.ToSaveString();
            }

            return amount.ToString("R", CultureInfo.InvariantCulture);
        }

        static string SignPrefix(BigDouble value)
        {
            // The minus comes from the formatted amount itself, so only gains need a sign here.
            return value > BigDouble.Zero ? "+" : string.Empty;
        }

        static string WithCurrency(BigDouble value, int decimals, bool padDecimals, bool roundUp, CultureInfo culture)
        {
            string digits = FormatScaled(value, decimals, padDecimals, roundUp, culture, out bool negative);
            return (negative ? "-" : string.Empty) + CurrencySymbol + digits;
        }

        /// <summary>
        /// The magnitude's digits and unit. Picks the suffix or exponent, then rounds; rounding
        /// can carry into the next step (999.996 with two decimals would read 1000.00), so the
        /// scale is chosen again from the rounded number: 999,996 reads 1M, not 1000K. negative
        /// is false when the value rounds to zero, so -0.001 never shows as "-0".
        /// </summary>
        static string FormatScaled(BigDouble value, int decimals, bool padDecimals, bool roundUp, CultureInfo culture, out bool negative)
        {
            BigDouble magnitude = BigDouble.Abs(value);
            long exponent = magnitude.Exponent;
            if (magnitude.IsZero || exponent < 3)
            {
                double plain = RoundAt(magnitude.ToDouble(), decimals, roundUp);
                if (plain < 1000d)
                {
                    negative = value < BigDouble.Zero && plain != 0d;
                    return Digits(plain, decimals, padDecimals, culture);
                }

                exponent = 3;
            }

            bool scientific = CurrentNumberNotation == NumberNotation.Scientific || exponent / 3 >= Suffixes.Length;
            long step = scientific ? 1 : 3;
            long scaleExponent = exponent - exponent % step;
            double scaled = RoundAt(ScaledMantissa(magnitude, scaleExponent), decimals, roundUp);
            if (scaled >= Math.Pow(10d, step))
            {
                scaleExponent += step;
                scaled = RoundAt(ScaledMantissa(magnitude, scaleExponent), decimals, roundUp);
            }

            // The carry can also lift a value past the last suffix; it then reads 1e36, as
            // scaled is 1 there.
            string unit = scientific || scaleExponent / 3 >= Suffixes.Length
                ? "e" + scaleExponent.ToString(CultureInfo.InvariantCulture)
                : Suffixes[scaleExponent / 3];
            negative = value < BigDouble.Zero;
            return Digits(scaled, decimals, padDecimals, culture) + unit;
        }

        /// <summary>The value divided by 10^scaleExponent, e.g. 12,345 over 10^3 is 12.345.</summary>
        static double ScaledMantissa(BigDouble magnitude, long scaleExponent)
        {
            return (magnitude / BigDouble.Pow10(scaleExponent)).ToDouble();
        }

        /// <summary>
        /// Rounds half away from zero, or up when asked, on the number's decimal digits: the
        /// double 1.005 is a hair below 1.005, yet it rounds to 1.01, and 1.2 rounded up stays
        /// 1.2. Values here are below 10,000, well inside decimal's range.
        /// </summary>
        static double RoundAt(double value, int decimals, bool roundUp)
        {
            int places = Math.Min(decimals, 15);
            // The conversion keeps 15 significant digits, which drops binary dust such as the
            // tail of 57.599999999999994.
            decimal exact = (decimal)value;
            if (roundUp)
            {
                decimal factor = (decimal)Math.Pow(10d, places);
                return (double)(Math.Ceiling(exact * factor) / factor);
            }

            return (double)Math.Round(exact, places, MidpointRounding.AwayFromZero);
        }

        /// <summary>"F2" pads 1.5 to "1.50"; "0.##" trims it to "1.5".</summary>
        static string Digits(double value, int decimals, bool padDecimals, CultureInfo culture)
        {
            string format = padDecimals ? "F" + decimals
                : decimals > 0 ? "0." + new string('#', decimals)
                : "0";
            return RegionalFormat.FormatNumber(value, format, culture);
        }
    }
}
